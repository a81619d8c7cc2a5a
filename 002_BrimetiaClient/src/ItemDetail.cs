using Brimetia.Shared.Net;
using Godot;

namespace Brimetia.Client;

/// <summary>
/// Strip with the selected item's portrait, name, kind and its description,
/// plus an action area. The equipment side and both inventories share one so
/// the wording and look stay in the same place.
/// </summary>
public partial class ItemDetail : PanelContainer
{
    private readonly CenterContainer _icon;
    private readonly Label _name;
    private readonly Label _kind;
    private readonly Label _text;

    public HBoxContainer Actions { get; }

    public ItemDetail(int minHeight = 104)
    {
        CustomMinimumSize = new Vector2(0, minHeight);
        AddThemeStyleboxOverride("panel",
            InvUi.CellStyle(new Color(0.10f, 0.10f, 0.14f), new Color(0.35f, 0.45f, 0.6f, 0.6f), 10));

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 14);
        AddChild(row);

        // The fixed 72×72 box keeps the text column in the same place whether a 64-pixel icon, a
        // portrait or nothing is shown.
        _icon = new CenterContainer { CustomMinimumSize = new Vector2(72, 72), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        row.AddChild(_icon);

        var info = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        info.AddThemeConstantOverride("separation", 2);
        _name = new Label { Modulate = InvUi.Gold, ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
        _kind = InvUi.Small("", InvUi.Accent, 15);
        _text = InvUi.Small("", new Color(1, 1, 1, 0.85f), 15);
        _text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        info.AddChild(_name);
        info.AddChild(_kind);
        info.AddChild(_text);
        row.AddChild(info);

        Actions = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.End,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        Actions.AddThemeConstantOverride("separation", 8);
        row.AddChild(Actions);
    }

    /// <summary>
    /// Clears the previous item's icon and action buttons, so callers add their buttons after each
    /// call. With no icon and body false, the portrait area stays empty.
    /// </summary>
    public void Show(string defId, bool body, string name, Color nameColor, string kind, string text)
    {
        InvUi.Clear(_icon);
        InvUi.Clear(Actions);
        var icon = InvUi.Icon(defId, 64);
        if (icon is not null) _icon.AddChild(icon);
        else if (body)
            _icon.AddChild(new Portrait(Portrait.Look.Body, defId)
            { CustomMinimumSize = new Vector2(64, 64), Still = true });
        _name.Text = name;
        _name.Modulate = nameColor;
        _kind.Text = kind;
        _text.Text = text;
    }

    /// <summary>
    /// A stack line: its name and quantity in its rarity colour, what it is (slot and calibre of an
    /// artifact, a body, or a resource and its weight), where it lies, and its effects as the text.
    /// </summary>
    public void Show(ItemLine line, string? where = null)
    {
        var kind = line.ArtifactId != null ? $"artefact {InvUi.SlotName(line.SlotKind ?? "")} · calibre {line.Calibre}"
            : line.BodyId != null ? "corps" : $"ressource · poids {line.Weight}";
        if (line.VolumeBonus > 0) kind += $" · +{line.VolumeBonus} de volume";
        if (where != null) kind += " · " + where;
        Show(line.DefId, line.BodyId != null, line.Quantity > 1 ? $"{line.Name} ×{line.Quantity}" : line.Name,
            InvUi.RarityColor(line.Rarity ?? "", line.ArtifactId != null), kind, line.Effects ?? "");
    }

    /// <summary>
    /// An empty id with body false shows no picture, and the title is drawn in the muted colour.
    /// </summary>
    public void ShowEmpty(string title, string text) => Show("", false, title, InvUi.Muted, "", text);
}
