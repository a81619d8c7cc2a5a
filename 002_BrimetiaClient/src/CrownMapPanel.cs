/*
 * Builds a full-screen crown map panel: a zoomable crown disk next to (or above) a column with a
 * title, hover hint, scrolling summary, zoom buttons and a close button. _Ready builds the layout
 * once, and Display later gives a CrownMapMsg to the disk and rewrites the summary text from it.
 * The disk's Hovered event writes into the hint label. Both the close button and Escape raise
 * Closed and then queue the panel for freeing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimetia.Shared.Net;
using Godot;

namespace Brimetia.Client;

/// <summary>
/// Panneau plein écran de la carte des couronnes : disque zoomable et récapitulatif
/// des couronnes, sites, convois, épaves et rails.
/// </summary>
public partial class CrownMapPanel : PanelContainer
{
    private readonly CrownDisk _disk = new();
    /// <summary>
    /// Both labels stay null until _Ready runs; Display skips the summary if it is called earlier.
    /// </summary>
    private Label? _summary, _hover;

    /// <summary>Levé à la fermeture du panneau.</summary>
    public event Action? Closed;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        OffsetLeft = 24f;
        OffsetRight = -24f;
        OffsetTop = 24f;
        OffsetBottom = -24f;
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeStyleboxOverride("panel", DialoguePanel.PanelStyle());
        Vector2 size = GetViewportRect().Size;
        // The viewport aspect is read only once here, so a 1280×720 window gets a horizontal
        // layout that stays that way after a later resize.
        bool wide = size.X >= size.Y;
        BoxContainer root = wide ? new HBoxContainer() : new VBoxContainer();
        root.AddThemeConstantOverride("separation", 16);
        AddChild(root);
        _disk.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _disk.SizeFlagsVertical = SizeFlags.ExpandFill;
        _disk.CustomMinimumSize = new Vector2(160f, 160f);
        // Each hover report from the disk replaces the whole hint text.
        _disk.Hovered += text => _hover!.Text = text;
        root.AddChild(_disk);
        VBoxContainer panel = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        panel.AddThemeConstantOverride("separation", 8);
        // The side column takes 36 % of the viewport width, clamped to 280–460 px: 1000 px gives
        // 360, and 1280 px gives 460.8, which is clamped to 460.
        if (wide) panel.CustomMinimumSize = new Vector2(Mathf.Clamp(size.X * 0.36f, 280f, 460f), 0f);
        else panel.SizeFlagsStretchRatio = 0.8f;
        root.AddChild(panel);
        Label title = new() { Text = "Carte des couronnes", HorizontalAlignment = HorizontalAlignment.Center };
        title.Modulate = new Color(1f, 0.9f, 0.7f);
        panel.AddChild(title);
        _hover = new Label { HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Text = "Survole une sous-zone pour son nom. Molette ou pincement : zoom ; glisser : déplacer." };
        _hover.Modulate = new Color(1f, 1f, 1f, 0.75f);
        _hover.AddThemeFontSizeOverride("font_size", 16);
        panel.AddChild(_hover);
        ScrollContainer scroll = new() { SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _summary = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart, Text = "Chargement…" };
        _summary.AddThemeFontSizeOverride("font_size", 16);
        scroll.AddChild(_summary);
        panel.AddChild(scroll);
        HBoxContainer zoom = new() { Alignment = BoxContainer.AlignmentMode.Center };
        zoom.AddThemeConstantOverride("separation", 8);
        // The − and + steps are reciprocal, so one press of each restores the zoom; Recentrer
        // resets the whole view.
        foreach ((string label, System.Action act) in new (string, System.Action)[]
        {
            ("−", () => _disk.ZoomBy(1f / 1.4f)),
            ("+", () => _disk.ZoomBy(1.4f)),
            ("Recentrer", _disk.ResetView),
        })
        {
            Button z = new()
            {
                Text = label, FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(label.Length > 1 ? 110 : 52, 44),
            };
            z.Pressed += act;
            zoom.AddChild(z);
        }
        panel.AddChild(zoom);
        Button close = new() { Text = "Fermer", FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, 44) };
        close.Pressed += () => { Closed?.Invoke(); QueueFree(); };
        panel.AddChild(close);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only the first press of the physical Escape key counts, not auto-repeat echoes; marking
        // the input handled keeps other nodes from also reacting to it.
        if (e is InputEventKey k && k.Pressed && !k.Echo && k.PhysicalKeycode == Key.Escape)
        {
            Closed?.Invoke();
            QueueFree();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>Remplit la carte et le récapitulatif.</summary>
    public void Display(CrownMapMsg m)
    {
        // The map is assigned before the null check, so the disk updates even when the summary
        // cannot.
        _disk.Map = m;
        if (_summary == null) return;
        List<string> lines = [];
        // Crowns numbered up to Held show exploration as a rounded percentage, for example 0.456 →
        // 46 %; higher numbers are listed as held by Chaos.
        foreach ((int number, string name) in m.Names)
            lines.Add(number <= m.Held
                ? $"Couronne {number} · {name} : explorée à {MathF.Round((float)m.Explored(number) * 100)} %"
                : $"Couronne {number} · {name} : aux mains du Chaos");
        // A Contested value of zero means there is no front, and all crowns are reported as freed.
        lines.Add(m.Contested > 0
            ? $"Front : couronne {m.Contested} disputée (violet) · {m.Held}/{m.Crowns} tenues"
            : $"Les {m.Crowns} couronnes sont libérées");
        CrownZoneInfo? here = m.Zones.FirstOrDefault(z => z.Id == m.Here);
        if (here != null) lines.Add("Tu es ici : " + here.Name);
        List<CrownSiteInfo> sites = m.Sites.Where(s => s.Mine).ToList();
        if (sites.Count > 0)
        {
            // The parenthesised suffix is left out for a site with no capacity and condition ≥
            // 100; with Capacity 10, Stock 4 and Condition 80 it reads "(4/10, état 80 %)".
            lines.Add("Tes sites : " + string.Join(" · ", sites.Select(s =>
                            s.Label + (s.Capacity <= 0 && s.Condition >= 100 ? ""
                            : $" ({(s.Capacity > 0 ? $"{s.Stock}/{s.Capacity}" : "")}" +
                                $"{(s.Full ? ", plein" : "")}" +
                                $"{(s.Capacity > 0 && s.Condition < 100 ? ", " : "")}" +
                                $"{(s.Condition < 100 ? $"état {s.Condition} %" : "")})"))));
        }
        // The count of other players' sites is the total minus the player's own.
        if (m.Sites.Length > sites.Count)
            lines.Add($"Sites des autres joueurs : {m.Sites.Length - sites.Count}");
        Dictionary<string, string> zoneNames = m.Zones
            .ToDictionary(z => z.Id, z => z.Name);
        // "ville" and "front" get fixed labels, and any unknown id is shown as it is.
        string zone(string id) => id switch
        {
            "ville" => "porte d'Brimetia",
            "front" => "dépôt du front",
            _ => zoneNames.GetValueOrDefault(id, id),
        };
        List<CrownConvoyInfo> convoys = m.Convoys.Where(c => c.Mine).ToList();
        if (convoys.Count > 0)
            lines.Add("Tes convois : " + string.Join(" · ", convoys.Select(c =>
                c.Next == c.To && c.Progress >= 100
                    ? $"{c.Load} {c.Label} à quai ({zone(c.To)})"
                    : $"{c.Load} {c.Label} vers {zone(c.To)}, dans {zone(c.Zone)}")));
        List<CrownWreckInfo> wrecks = m.Wrecks.Where(w => w.Mine).ToList();
        if (wrecks.Count > 0)
            lines.Add("Tes épaves : " + string.Join(" · ", wrecks.Select(w =>
                $"{w.Quantity} {w.Label} dans {zone(w.Zone)} ({MathF.Ceiling(w.HoursLeft)} h)")));
        int railsOpen = m.Rails.Count(r => r.Built);
        // Built segments count as in service, and all the others count as construction sites.
        if (m.Rails.Length > 0)
            lines.Add($"Rails : {railsOpen} segment(s) en service, {m.Rails.Length - railsOpen} chantier(s)");
        _summary.Text = string.Join("\n", lines);
    }
}
