/*
 * Draws the crown-site layer of the world view and its screen overlay. A map button opens or
 * closes a crown map panel, which shows the client's cached crown map and then a fresh one
 * requested from the server. Passage, gisement, emplacement and voie objects are drawn from their
 * state in `_client.CrownMap`, looked up by the current place id and the object's name or `vers`
 * prop. Rails run from each voie and each gare to the carrefour hub. The overlay draws names,
 * labels near the player's own position, speech bubbles and a black fade, and the time `t` drives
 * every pulse through sines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;
using Godot;

namespace Brimetia.Client;

public partial class WorldView : Node2D
{
    // Le panneau dépend du thème : il naît dans la même couche que le HUD.
    private Button MapButton()
    {
        // The "(M)" key hint only appears on non-touch devices. `FocusModeEnum.None` stops the
        // button from taking keyboard focus when it is clicked.
        var b = new Button
        {
            Text = _isTouch ? "Carte" : "Carte (M)",
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(150, 44),
            TooltipText = "Carte des couronnes : le front et tes découvertes (touche M).",
        };
        b.Pressed += ToggleCrownMap;
        return b;
    }

    /// <summary>
    /// Toggles the panel: if one exists it is freed, otherwise a new one is built under the HUD
    /// root.
    /// </summary>
    private void ToggleCrownMap()
    {
        if (_crownMap is not null)
        {
            _crownMap.QueueFree();
            // Clearing the field is what makes the next press open a panel again instead of
            // freeing one that is already queued.
            _crownMap = null;
            return;
        }
        Sfx.Play("ui_select");
        _crownMap = new CrownMapPanel { Theme = _theme };
        // If the panel closes itself, the field is cleared too, so the next toggle creates a new
        // panel instead of freeing one that is gone.
        _crownMap.Closed += () => _crownMap = null;
        _hudRoot.AddChild(_crownMap);
        // The cached map is shown at once; the request below refreshes it, and the reply comes
        // back through `OnCrownMap`.
        if (_client.CrownMap is { } known)
            _crownMap.Display(known);
        _client.RequestCrownMap();
    }

    /// <summary>
    /// A reply that arrives while the panel is closed is not displayed here.
    /// </summary>
    private void OnCrownMap(CrownMapMsg m) => _crownMap?.Display(m);

    private void DrawPassage(MapData map, MapObject o, Vector2 p, float t)
    {
        // `breathe` swings between 0 and 1 at 2.2 rad/s and drives both the fill alpha and the
        // ring alpha.
        float breathe = 0.5f + 0.5f * MathF.Sin(t * 2.2f);
        // The radius is at least 0.9 Px; otherwise it is 0.55 of the larger object dimension. For
        // example, a size of (4, 2) gives 2.2 Px.
        float r = Px * MathF.Max(0.9f, MathF.Max(o.Size.X, o.Size.Y) * 0.55f);
        var gold = new Color(1f, 0.85f, 0.5f);
        DrawCircle(p, r, new Color(0.9f, 0.75f, 0.4f, 0.1f + 0.06f * breathe));
        DrawArc(p, r, 0, Mathf.Tau, 36, gold with { A = 0.45f + 0.3f * breathe }, 2f);
        // Deux flèches qui avancent en direction du passage.
        var from = new Vector2(o.Center.X - map.Width / 2f, o.Center.Y - map.Height / 2f);
        // The arrows follow the dominant axis of the offset from the map centre. On a 40×40 map, a
        // centre of (30, 10) gives an offset of (10, -10); that is a tie, so the Y axis wins and
        // dir is (0, -1). An object exactly at the centre gives a zero dir, and the arrows
        // collapse onto p.
        var dir = MathF.Abs(from.X) > MathF.Abs(from.Y)
            ? new Vector2(MathF.Sign(from.X), 0) : new Vector2(0, MathF.Sign(from.Y));
        var side = new Vector2(-dir.Y, dir.X);
        for (int k = 0; k < 2; k++)
        {
            // The second arrow sits 0.35 r further out and is fainter (alpha 0.55 against 0.85).
            var tip = p + dir * (r * (0.15f + 0.35f * k + 0.15f * breathe));
            var arrow = new[] { tip - dir * r * 0.3f + side * r * 0.35f, tip, tip - dir * r * 0.3f - side * r * 0.35f };
            DrawPolyline(arrow, gold with { A = 0.85f - 0.3f * k }, 2.5f);
        }
    }

    // ---- Les sites de couronne (gisements, emplacements, ateliers) ----
    private bool ZoneInteractable(MapObject o) => o.Type switch
    {
        "passage" or "emplacement" or "voie" => true,
        "gisement" => SiteVisible(o),
        _ => false,
    };

    /// <summary>
    /// Returns the first site whose zone is the current place and whose spot is the object's name,
    /// or null when no crown map has arrived yet.
    /// </summary>
    private CrownSiteInfo? SiteAt(MapObject o)
        => _client.CrownMap?.Sites.FirstOrDefault(s => s.Zone == _client.Welcome?.PlaceId && s.Spot == o.Name);

    /// <summary>
    /// Only gisements can be hidden: one shows once a site exists on it or the crown map marks it
    /// as known. With no crown map, the known check is false.
    /// </summary>
    private bool SiteVisible(MapObject o)
        => o.Type != "gisement" || SiteAt(o) is not null
           || (_client.CrownMap?.IsKnown(_client.Welcome?.PlaceId ?? "", o.Name) ?? false);

    /// <summary>
    /// Returns null for hidden gisements. A vacant gisement shows its libelle (or "?"); a vacant
    /// emplacement shows a generic text. An occupied emplacement is called a teleport node if it
    /// holds a "noeud", otherwise a crown workshop. The owner is shown unless the site is your own.
    /// </summary>
    private string? SiteLabel(MapObject o)
    {
        if (!SiteVisible(o))
            return null;
        var info = SiteAt(o);
        if (info is null)
            return o.Type == "gisement"
                ? $"Gisement : {o.Prop("libelle") ?? "?"}" : "Emplacement de construction";
        var kind = o.Type == "gisement" ? info.Label
            : info.Buildings.Contains("noeud") ? "Nœud de téléportation" : "Atelier de couronne";
        return info.Mine ? $"Mon site : {kind}" : $"{kind} ({info.Owner})";
    }

    /// <summary>
    /// Unlisted or null resources fall back to a pale yellow.
    /// </summary>
    private static Color ResourceColor(string? res) => res switch
    {
        "c1_moellon" => new Color(0.72f, 0.7f, 0.66f),
        "c1_bois" => new Color(0.6f, 0.42f, 0.25f),
        "c1_ferraille" => new Color(0.55f, 0.6f, 0.68f),
        _ => new Color(0.8f, 0.8f, 0.6f),
    };

    /// <summary>
    /// Draws nothing for a hidden gisement. A vacant site gets a pulsing ring or frame and stops
    /// early. An occupied one gets its buildings in a row above it and its stock or owner below.
    /// </summary>
    private void DrawSite(MapObject o, Vector2 p, float t)
    {
        if (!SiteVisible(o))
            return;
        var info = SiteAt(o);
        var font = ThemeDB.FallbackFont;
        if (o.Type == "gisement")
        {
            // Un gisement : des tas de la couleur de sa ressource.
            var color = ResourceColor(o.Prop("ressource"));
            // This draws five piles: x = (i%3 - 1)·7 gives -7, 0, 7, -7, 0 and y gives -3, -3, -3,
            // 3, 3, so three piles sit on top and two below. Each pile is a darker circle with a
            // lighter one shifted up and left.
            for (int i = 0; i < 5; i++)
            {
                var off = new Vector2((i % 3 - 1) * 7, i / 3 * 6 - 3);
                DrawCircle(p + off, 5.5f, color.Darkened(0.35f));
                DrawCircle(p + off + new Vector2(-1, -1), 4.5f, color);
            }
            // A vacant gisement also gets a faint pulsing ring.
            if (info is null)
                DrawArc(p, Px * 1.1f, 0, Mathf.Tau, 32, color with { A = 0.35f + 0.2f * MathF.Sin(t * 2f) }, 1.5f);
        }
        else if (info is null)
        {
            // Un emplacement vacant : un cadre qui pulse.
            var box = new Rect2(p - new Vector2(Px, Px), new Vector2(Px * 2, Px * 2));
            // The filled square spans 2 Px, centred on the site; the outline pulses above it.
            DrawRect(box, new Color(0.5f, 0.45f, 0.35f, 0.25f));
            DrawRect(box, new Color(1f, 0.9f, 0.6f, 0.35f + 0.2f * MathF.Sin(t * 2f)), false, 1.5f);
        }
        if (info is null)
            return; // vacant
        // Les ouvrages, côte à côte au-dessus du site.
        float dx = -Px * 0.9f * (info.Buildings.Length - 1) / 2f;
        // `dx` starts so that the row is centred: with 3 buildings it takes -0.9 Px, 0 and 0.9 Px.
        // A building name without a matching case is not drawn, but it still takes a slot.
        foreach (var building in info.Buildings)
        {
            var b = p + new Vector2(dx, -Px * 1.1f);
            dx += Px * 0.9f;
            var wood = new Color(0.5f, 0.35f, 0.2f);
            switch (building)
            {
                case "pionnier":
                    // Deux jambes et un reliquat lumineux au sommet.
                    DrawLine(b + new Vector2(-6, 8), b + new Vector2(0, -8), wood, 2f);
                    DrawLine(b + new Vector2(6, 8), b + new Vector2(0, -8), wood, 2f);
                    DrawCircle(b + new Vector2(0, -8), 2.5f, new Color(0.9f, 0.8f, 0.4f));
                    break;
                case "extracteur":
                    // Corps, chapeau et voyant, rouge quand il est plein.
                    DrawRect(new Rect2(b + new Vector2(-6, -10), new Vector2(12, 18)), new Color(0.35f, 0.33f, 0.3f));
                    DrawRect(new Rect2(b + new Vector2(-6, -10), new Vector2(12, 4)), new Color(0.6f, 0.45f, 0.25f));
                    // The extractor's light pulses in size only while the site isn't full, and it
                    // turns red when it is full.
                    DrawCircle(b + new Vector2(0, -2), 3f + MathF.Sin(t * 5f) * (info.Full ? 0f : 0.8f),
                        info.Full ? new Color(1, 0.4f, 0.3f) : new Color(1, 0.8f, 0.4f));
                    break;
                case "entrepot":
                    DrawRect(new Rect2(b + new Vector2(-8, -6), new Vector2(16, 12)), new Color(0.45f, 0.32f, 0.18f));
                    DrawLine(b + new Vector2(-8, -6), b + new Vector2(8, 6), new Color(0.3f, 0.2f, 0.1f), 1.5f);
                    DrawLine(b + new Vector2(8, -6), b + new Vector2(-8, 6), new Color(0.3f, 0.2f, 0.1f), 1.5f);
                    break;
                case "generateur":
                    // Le générateur : cuve, cheminée, feu orange et fumée.
                    DrawRect(new Rect2(b + new Vector2(-7, -8), new Vector2(14, 14)), new Color(0.3f, 0.3f, 0.32f));
                    DrawRect(new Rect2(b + new Vector2(2, -14), new Vector2(4, 6)), new Color(0.25f, 0.25f, 0.27f));
                    DrawCircle(b + new Vector2(0, 0), 3.5f,
                        new Color(1f, 0.5f, 0.15f, 0.6f + 0.35f * MathF.Sin(t * 6f)));
                    // The smoke puff rises 3 px over each second; `PosMod` then sends it back to
                    // the chimney.
                    DrawCircle(b + new Vector2(4, -17f - 3f * Mathf.PosMod(t, 1f)),
                        2.5f, new Color(0.4f, 0.4f, 0.42f, 0.5f));
                    break;
                case "noeud":
                    // Socle, arceau et cœur qui pulse.
                    DrawCircle(b + new Vector2(0, 4), 10f, new Color(0.25f, 0.3f, 0.32f));
                    DrawArc(b + new Vector2(0, -4), 8f, Mathf.Pi, Mathf.Tau,
                        16, new Color(0.5f, 0.55f, 0.6f), 3f);
                    DrawCircle(b + new Vector2(0, -2), 4f + MathF.Sin(t * 3f),
                        new Color(0.55f, 1f, 0.8f, 0.55f + 0.3f * MathF.Sin(t * 3f)));
                    break;
                case "gare":
                    // Quai : dalle, auvent et rail.
                    DrawRect(new Rect2(b + new Vector2(-9, -2), new Vector2(18, 8)), new Color(0.4f, 0.4f, 0.44f));
                    DrawColoredPolygon([b + new Vector2(-10, -2), b + new Vector2(0, -10), b + new Vector2(10, -2)],
                        new Color(0.55f, 0.3f, 0.22f));
                    DrawLine(b + new Vector2(-10, 8), b + new Vector2(10, 8), new Color(0.6f, 0.6f, 0.65f), 1.5f);
                    break;
                case "atelier":
                    // Un bâtiment bas et son toit.
                    DrawRect(new Rect2(b + new Vector2(-10, -6), new Vector2(20, 12)), new Color(0.5f, 0.36f, 0.2f));
                    DrawRect(new Rect2(b + new Vector2(-10, -9), new Vector2(20, 3)), new Color(0.6f, 0.25f, 0.2f));
                    // Fenêtre : lumière d'intérieur, petit battement de forge.
                    DrawCircle(b + new Vector2(6, 2), 2.5f,
                        new Color(1f, 0.6f, 0.25f, 0.6f + 0.3f * MathF.Sin(t * 3f)));
                    break;
            }
        }
        // Le stock sous le site, ou son propriétaire.
        string stock = info.Capacity > 0
            ? $"{info.Stock}/{info.Capacity}{(info.Full ? " plein" : "")}" : info.Owner;
        // The text reads "stock/capacity", with " plein" when full, or the owner when capacity is
        // 0 or less. Red for full takes precedence over gold for your own site; other sites are
        // pale blue.
        var lc = info.Full ? new Color(1f, 0.55f, 0.45f)
            : info.Mine ? new Color(1f, 0.9f, 0.6f) : new Color(0.85f, 0.9f, 1f);
        // The text is centred in a 4 Px wide box below the site, at font size 10.
        DrawString(font, p + new Vector2(-Px * 2, Px * 1.4f), stock, HorizontalAlignment.Center,
            Px * 4, 10, lc);
    }

    // Le nœud du réseau où mène une voie : la ville, ou le front pour une couronne.
    private static string RailNode(string? vers) => vers switch
    {
        "ville" => "ville",
        _ when vers is not null && vers.StartsWith("couronne-") => "front",
        _ => vers ?? "",
    };

    /// <summary>
    /// Looks up the rail state for the current place and the network node derived from `vers`. A
    /// missing place id is passed as "".
    /// </summary>
    private CrownRailInfo? RailAt(MapObject o)
        => _client.CrownMap?.Rail(_client.Welcome?.PlaceId ?? "", RailNode(o.Prop("vers")));

    /// <summary>
    /// With no rail, the label invites you to lay it. A built rail shows only the label. Timed
    /// works show the minutes left, rounded up (0.26 h → 15.6 → 16 min); a negative `HoursLeft`
    /// means progress is shown as a percentage instead.
    /// </summary>
    private string RailLabel(MapObject o)
    {
        var label = o.Prop("libelle") ?? "Voie";
        var r = RailAt(o);
        return r is null ? $"{label} : poser la voie"
            : r.Built ? label
            : r.HoursLeft >= 0 ? $"{label} (travaux : {MathF.Ceiling(r.HoursLeft * 60)} min)"
            : $"{label} (chantier : {r.Progress} %)";
    }

    // Les rails vers le carrefour : depuis chaque voie connue et chaque gare.
    private void DrawTracks(MapData map, float t)
    {
        // Without a carrefour, no tracks are drawn at all.
        var hub = map.Objects.FirstOrDefault(o => o.Type == "carrefour");
        if (hub is null)
            return;
        var goal = ToPx(hub.Center);
        // `any` makes sure the hub disk is drawn only when at least one track reaches it.
        bool any = false;
        foreach (var o in map.Objects)
        {
            if (o.Type == "voie" && RailAt(o) is { } r)
            {
                // Track opacity: 1 when built, 0.6 during timed works, 0.25 otherwise.
                DrawTrack(ToPx(o.Center), goal, r.Built ? 1f : r.HoursLeft >= 0 ? 0.6f : 0.25f);
                any = true;
            }
            // Une gare bâtie sur un gisement part elle aussi vers le carrefour.
            else if (o.Type == "gisement" && SiteAt(o) is { } s
                     && s.Buildings.Contains("gare"))
            {
                // A gare's track starts 0.8 Px below the site centre, under its buildings.
                DrawTrack(ToPx(o.Center) + new Vector2(0, Px * 0.8f), goal, 1f);
                any = true;
            }
        }
        if (!any)
            return;
        DrawCircle(goal, Px * 0.45f, new Color(0.35f, 0.3f, 0.26f));
        DrawArc(goal, Px * 0.45f, 0, Mathf.Tau, 20, new Color(0.7f, 0.7f, 0.75f), 1.5f);
    }

    /// <summary>
    /// Draws two rails 4 px either side of the line a→b, with sleepers across them.
    /// </summary>
    private void DrawTrack(Vector2 a, Vector2 b, float alpha)
    {
        var d = b - a;
        float len = d.Length();
        // Very short segments are skipped; this also avoids dividing by a zero length.
        if (len < 1f)
            return;
        var u = d / len;
        var n = new Vector2(-u.Y, u.X) * 4f;
        var wood = new Color(0.42f, 0.3f, 0.18f, alpha);
        // Sleepers start 4 px in and repeat every 9 px, each reaching 6.4 px to either side. A 30
        // px track gets sleepers at 4, 13 and 22 px.
        for (float s = 4f; s < len; s += 9f) // traverses
            DrawLine(a + u * s - n * 1.6f, a + u * s + n * 1.6f, wood, 3f);
        var rail = new Color(0.7f, 0.72f, 0.78f, alpha);
        DrawLine(a - n, b - n, rail, 1.5f);
        DrawLine(a + n, b + n, rail, 1.5f);
    }

    /// <summary>
    /// A built rail shows a platform. Otherwise two posts are drawn: with a pulsing crossbar when
    /// no rail exists yet, or with cross bracing and a minutes or percentage label while it is
    /// under construction.
    /// </summary>
    private void DrawRailHead(MapObject o, Vector2 p, float t)
    {
        var r = RailAt(o);
        var font = ThemeDB.FallbackFont;
        if (r is not null && r.Built)
        {
            // Le quai : dalle et bordure.
            DrawRect(new Rect2(p + new Vector2(-8, -4), new Vector2(Px, 6)), new Color(0.55f, 0.25f, 0.2f));
            DrawRect(new Rect2(p + new Vector2(-8, -4), new Vector2(Px, 2)), new Color(0.9f, 0.85f, 0.3f));
            return;
        }
        // Une cabane de rails : ébauche, chantier en cours, ou à poser.
        var wood = new Color(0.6f, 0.45f, 0.25f);
        DrawLine(p + new Vector2(-6, 6), p + new Vector2(-6, -8), wood, 2f);
        DrawLine(p + new Vector2(6, 6), p + new Vector2(6, -8), wood, 2f);
        if (r is null)
        {
            DrawLine(p + new Vector2(-6, -6), p + new Vector2(6, -6),
                new Color(1f, 0.85f, 0.4f, 0.4f + 0.3f * MathF.Sin(t * 2.4f)), 1.5f);
            return;
        }
        DrawLine(p + new Vector2(-6, -2), p + new Vector2(6, -8), wood, 1.5f);
        DrawLine(p + new Vector2(-6, -8), p + new Vector2(6, -2), wood, 1.5f);
        string label = r.HoursLeft >= 0
            ? $"{MathF.Ceiling(r.HoursLeft * 60)} min" : $"{r.Progress} %";
        DrawString(font, p + new Vector2(-Px * 2, -Px * 0.7f), label, HorizontalAlignment.Center,
            Px * 4, 10, new Color(1f, 0.9f, 0.6f));
    }

    private void DrawOverlay(Control c)
    {
        // Nothing is drawn until both the welcome message and the map are known.
        if (_client.Welcome is not { } w || _client.Map is not { } map)
            return;
        var font = ThemeDB.FallbackFont;
        var sz = c.Size;

        // Les positions des joueurs, pour les pseudos et les bulles.
        var positions = new Dictionary<int, Vector2>();
        // Every player-kind entity in the current frame gives a pixel position, which anchors both
        // the name and the bubble.
        foreach (var s in _frame)
            if (IsPlayerKind(s.Kind))
                positions[s.Id] = ToPx(s.Position);
        // While a mover exists, your own entry uses `_ownPx` instead of the frame position.
        if (_client.Mover is not null)
            positions[w.YourEntityId] = _ownPx;
        // Le pseudo de chaque joueur au-dessus de son corps.
        foreach (var (id, p) in positions)
            if (id != w.YourEntityId && _client.Names.TryGetValue(id, out var pseudo))
                DrawName(c, font, ToScreen(p + new Vector2(0, -Px * 1.25f)), pseudo,
                    new Color(0.85f, 0.92f, 1f));

        // NPC, passage and portal labels are only shown outside a hunt.
        if (!w.InHunt)
        {
            foreach (var o in map.Objects)
            {
                if (o.Type == "pnj")
                {
                    // Le nom du personnage, quand on s'en approche.
                    var at = ToPx(o.Center);
                    // An NPC's name shows within 7 Px of your position.
                    if (at.DistanceTo(_ownPx) < Px * 7)
                        DrawName(c, font, ToScreen(ToPx(o.Center) + new Vector2(0, -22f)),
                            o.Prop("nom") ?? o.Name, new Color(1f, 0.88f, 0.6f));
                }
                // Le libellé du passage : il dit où l'on va.
                if (o.Type == "passage")
                {
                    var at = ToPx(o.Center);
                    if (at.DistanceTo(_ownPx) < Px * 10)
                    {
                        // Seule la partie après le dernier « · » est affichée.
                        var libelle = o.Prop("libelle") ?? o.Name;
                        // Only the text after the last " · " is kept; +3 skips the separator
                        // itself. For example, "A · B" becomes "B".
                        int tiret = libelle.LastIndexOf(" · ", StringComparison.Ordinal);
                        if (tiret >= 0)
                            libelle = libelle[(tiret + 3)..];
                        DrawName(c, font, ToScreen(ToPx(o.Center) + new Vector2(0, -Px * 1.5f)),
                            libelle, new Color(1f, 0.9f, 0.65f));
                    }
                }
                // Une porte d'arrivée de couronne : libellé + état.
                if (PortalKey(o) is { } pk)
                {
                    var at = ToPx(o.Center);
                    if (at.DistanceTo(_ownPx) < Px * 12)
                    {
                        // A portal counts as open unless `PortalOpen` returns exactly false, so
                        // null also counts as open.
                        bool open = PortalOpen(o) != false;
                        // The escalier-puits label sits higher, at 2.4 Px instead of 1.5 Px.
                        float yoff = o.Type == "escalier-puits" ? -Px * 2.4f : -Px * 1.5f;
                        DrawName(c, font, ToScreen(ToPx(o.Center) + new Vector2(0, yoff)),
                            o.Prop("libelle") ?? o.Name,
                            open ? new Color(1f, 0.9f, 0.65f) : new Color(0.65f, 0.65f, 0.7f));
                        // The closed portal's note is shown only when the portal is known and you
                        // are within 4 Px.
                        if (!open && _client.Portals.TryGetValue(pk, out var portal)
                            && at.DistanceTo(_ownPx) < Px * 4)
                            DrawName(c, font, ToScreen(ToPx(o.Center) + new Vector2(0, Px * 1.9f)),
                                portal.Note, new Color(1f, 0.75f, 0.6f));
                    }
                }
            }
        }
        // A bubble appears only if its speaker has a position this frame. Alpha is the remaining
        // time × 2, clamped to 0..1, so it fades over the last half-second: 0.25 s left gives 0.5.
        foreach (var (id, (text, shout, until)) in _bubbles)
            if (positions.TryGetValue(id, out var world))
            {
                var anchor = ToScreen(world + new Vector2(0, -Px * 1.25f)) - new Vector2(0, 22f);
                DrawBubble(c, font, anchor, text, shout, sz,
                    Mathf.Clamp((float)(until - _clock) * 2f, 0f, 1f));
            }

        // Le noir du bord de seuil : 0,6 s, la porte ne s'ouvre pas d'un coup.
        float fade = 1f - Mathf.Clamp((float)((_clock - _fadeFrom) / FadeSeconds), 0f, 1f);
        // The fade starts at 1 (fully black) at `_fadeFrom` and falls linearly to 0 after
        // `FadeSeconds`.
        if (fade > 0f)
            c.DrawRect(new Rect2(Vector2.Zero, sz), new Color(0, 0, 0, fade));
    }

    // Le pseudo au-dessus des têtes : contour noir + texte, sans bulle.
    private static void DrawName(Control c, Font font, Vector2 at, string name, Color color)
    {
        // The text is centred horizontally on `at`. The outline is drawn first so that the
        // coloured text covers it.
        var size = font.GetStringSize(name, HorizontalAlignment.Left, fontSize: 15);
        var origin = at - new Vector2(size.X / 2f, 0f);
        c.DrawStringOutline(font, origin, name, fontSize: 15, size: 4,
            modulate: new Color(0, 0, 0, 0.85f));
        c.DrawString(font, origin, name, fontSize: 15, modulate: color);
    }

    // La bulle d'un message : 17 px / 21 px en criée. Le chagrin (« … ») reste dans la bulle.
    private static void DrawBubble(Control c, Font font, Vector2 anchor, string text, bool shout,
        Vector2 screen, float alpha)
    {
        int fs = shout ? 21 : 17;
        // An empty message is shown as "…" in grey.
        bool chagrin = text.Length == 0;
        string content = chagrin ? "…" : text;
        // Lines wrap at 300 px; the box is at least 24 px wide plus Px of padding.
        var measured = font.GetMultilineStringSize(content, HorizontalAlignment.Center, 300, fs);
        var size = new Vector2(Mathf.Max(measured.X, 24f) + Px, measured.Y + Px - 4f);
        var pos = new Vector2(anchor.X - size.X / 2f, anchor.Y - size.Y);
        // The box is kept on screen with margins of 8 px at the sides, 84 px at the top and 60 px
        // at the bottom. The `Max` keeps the lower bound from exceeding the upper bound when the
        // box is larger than the screen.
        pos.X = Mathf.Clamp(pos.X, 8f, Mathf.Max(8f, screen.X - size.X - 8f));
        pos.Y = Mathf.Clamp(pos.Y, 84f, Mathf.Max(84f, screen.Y - size.Y - 60f));
        var box = new Rect2(pos, size);
        var paper = new Color(1, 1, 1, 0.92f * alpha);
        var edge = shout ? new Color(0.85f, 0.25f, 0.15f, alpha) : new Color(0.15f, 0.15f, 0.2f, 0.8f * alpha);
        // Queue vers le bas quand la bulle est au-dessus de la tête.
        var tail = new Vector2(Mathf.Clamp(anchor.X, box.Position.X + 10f, box.End.X - 10f), box.End.Y);
        // The tail is drawn only when the anchor is at or below the box's bottom edge. Its tip
        // reaches at most 10 px below the box, and its base is drawn before the box so the box
        // covers it.
        if (anchor.Y >= box.End.Y - 2f)
        {
            var tip = new Vector2(tail.X, Mathf.Min(anchor.Y + 8f, box.End.Y + 10f));
            c.DrawColoredPolygon([tail + new Vector2(-6f, -1f), tail + new Vector2(6f, -1f), tip], paper);
        }
        c.DrawRect(box, paper);
        c.DrawRect(box, edge, false, shout ? 3f : 1.5f);
        // The text is inset by half a Px and placed on its ascent, which puts it inside the
        // padding.
        c.DrawMultilineString(font, pos + new Vector2(Px * 0.5f, Px * 0.5f + font.GetAscent(fs) - 2f), content,
            HorizontalAlignment.Center, size.X - Px, fs,
            modulate: chagrin ? new Color(0.3f, 0.3f, 0.35f, alpha) : new Color(0.08f, 0.08f, 0.1f, alpha));
    }

    /// <summary>
    /// True only during a hunt on a map that has at least one passage object.
    /// </summary>
    private bool InZone => InHunt && (_client.Map?.Objects.Any(o => o.Type == "passage") ?? false);
}
