/*
 * Builds the equipment view from an inventory response. SetInventory stores the response and the
 * selected slot, sets the span gauge, then calls Rebuild, which clears and refills three rows of
 * slot buttons grouped by slot kind. Each slot button does three jobs: a click moves the gold
 * border to it and raises Picked, a double-click raises DoubleClicked, and it takes part in drag
 * and drop through DragEnabled, CanAccept and Dropped. Select and every click redraw all cells
 * from the stored response without fetching it again, and Rebuild does nothing until SetInventory
 * has run once.
 */
using System;
using System.Linq;
using Godot;
using Brimetia.Shared.Net;

namespace Brimetia.Client;

/// <summary>
/// The equipment view: the body with its artefact slots around it — offensive
/// on one side, defensive on the other — and its other mounts below. The
/// mounts and the body-span gauge read from the same
/// <see cref="InventoryResponse"/> the rest of the screen uses.
/// </summary>
public partial class MountBoard : VBoxContainer
{
    /// <summary>
    /// Raised on a single click, after the clicked slot has become the selection and the cells have
    /// been rebuilt.
    /// </summary>
    public event Action<MountView> Picked;

    /// <summary>Double-clicked slot — removes the artefact.</summary>
    public event Action<MountView> DoubleClicked;

    /// <summary>Whether artefacts can be dragged off the slots or mounted on
    /// them.</summary>
    public bool DragEnabled { get; set; }

    /// <summary>
    /// Decides whether a dragged item may land on a given slot; while it is unset, every drop is
    /// refused.
    /// </summary>
    internal Func<MountView, InvUi.DragItem, bool> CanAccept { get; set; }

    /// <summary>An inventory cell dropped on a slot — equips it there.</summary>
    internal event Action<MountView, InvUi.DragItem> Dropped;

    private readonly Label _title;
    private readonly Label _span;
    private readonly HBoxContainer _left;
    private readonly HBoxContainer _right;
    private readonly HBoxContainer _bottom;
    private readonly ProgressBar _spanBar;
    /// <summary>
    /// Last response given to SetInventory; while it is null, Rebuild returns at once.
    /// </summary>
    private InventoryResponse _inv;
    /// <summary>
    /// Slot key whose cell gets the gold border, compared with MountView.Slot.
    /// </summary>
    private string _selectedSlot;

    public MountBoard(string bodyName, Portrait.Look look, string body = null)
    {
        AddThemeConstantOverride("separation", 6);
        _title = new Label { Text = bodyName, HorizontalAlignment = HorizontalAlignment.Center };
        _title.Modulate = InvUi.Gold;
        _title.ClipText = true;
        AddChild(_title);

        var row = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 6);
        _left = SlotRow();
        row.AddChild(_left);
        row.AddChild(new Portrait(look, body)
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(140, 140),
        });
        _right = SlotRow();
        row.AddChild(_right);
        AddChild(row);

        _bottom = SlotRow();
        AddChild(_bottom);

        var span = new HBoxContainer();
        span.AddThemeConstantOverride("separation", 10);
        var label = new Label { Text = "Envergure" };
        label.Modulate = InvUi.Accent;
        label.TooltipText = "Somme des calibres des artefacts montés, limitée par le corps.";
        span.AddChild(label);
        _spanBar = InvUi.Bar(new Color(0.45f, 0.7f, 0.95f));
        _spanBar.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _spanBar.CustomMinimumSize = new Vector2(0, 18);
        span.AddChild(_spanBar);
        _span = new Label();
        span.AddChild(_span);
        AddChild(span);
    }

    private static HBoxContainer SlotRow()
    {
        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", 8);
        return row;
    }

    public void SetInventory(InventoryResponse inv, string selectedSlot)
    {
        _inv = inv;
        _selectedSlot = selectedSlot;
        // The maximum is kept at 1 or more so a body with span 0 still gives the bar a valid
        // range; in that case the label shows a dash instead of "0 / 0".
        _spanBar.MaxValue = Mathf.Max(1, inv.Span);
        _spanBar.Value = inv.SpanUsed;
        _span.Text = inv.Span > 0 ? $"{inv.SpanUsed} / {inv.Span}" : "–";
        Rebuild();
    }

    /// <summary>Changes the selection without refetching the inventory.</summary>
    public void Select(string slot)
    {
        _selectedSlot = slot;
        Rebuild();
    }

    private void Rebuild()
    {
        if (_inv is null) return;
        // Offense mounts go to the left row and defense mounts to the right row; every other kind,
        // including a null kind, goes to the bottom row.
        Fill(_left, _inv.Mounts.Where(m => m.SlotKind == "offense"), true);
        Fill(_right, _inv.Mounts.Where(m => m.SlotKind == "defense"), true);
        Fill(_bottom, _inv.Mounts.Where(m => m.SlotKind is not ("offense" or "defense")), false);
    }

    private void Fill(HBoxContainer row, System.Collections.Generic.IEnumerable<MountView> mounts, bool vertical)
    {
        InvUi.Clear(row);
        var list = mounts.ToList();
        if (!vertical)
        {
            foreach (var m in list) row.AddChild(SlotCell(m));
            return;
        }
        // The side rows stack slots in columns of up to three. For seven mounts, i takes the
        // values 0, 3 and 6, which gives columns of 3, 3 and 1 placed side by side. The bottom row
        // stays a single line.
        for (var i = 0; i < list.Count; i += 3)
        {
            var col = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
            col.AddThemeConstantOverride("separation", 8);
            foreach (var m in list.Skip(i).Take(3)) col.AddChild(SlotCell(m));
            row.AddChild(col);
        }
    }

    private Control SlotCell(MountView m)
    {
        var artifact = m.Artifact;
        var accent = InvUi.SlotColor(m.SlotKind);
        var cell = new Button
        {
            CustomMinimumSize = new Vector2(60, 60),
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = artifact is null
                ? "Emplacement " + InvUi.SlotName(m.SlotKind) + " libre"
                : artifact.Name + " · " + InvUi.SlotName(m.SlotKind),
        };
        // The background is the slot colour scaled to 18 percent. The border is gold for the
        // selected slot; otherwise it is the slot colour, more opaque when an artefact is mounted.
        InvUi.Style(cell,
            new Color(accent.R * 0.18f, accent.G * 0.18f, accent.B * 0.18f),
            m.Slot == _selectedSlot ? InvUi.Gold : accent with { A = artifact is null ? 0.45f : 0.9f });

        if (artifact is not null && InvUi.Icon(artifact.DefId, InvUi.IconSize) is { } icon)
            InvUi.Center(cell, icon);
        else
        {
            var glyph = new Label
            {
                Text = artifact is null ? InvUi.SlotName(m.SlotKind) : InvUi.Initials(artifact.Name),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            glyph.Modulate = accent with { A = artifact is null ? 0.6f : 1f };
            // Lets clicks and drags pass through the label to the button beneath it.
            glyph.MouseFilter = Control.MouseFilterEnum.Ignore;
            glyph.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            glyph.AddThemeFontSizeOverride("font_size", artifact is null ? 13 : 20);
            cell.AddChild(glyph);
        }

        // The handlers capture m and artifact from this build. Rebuild makes new cells each time,
        // so these values match what the cell shows.
        cell.Pressed += () =>
        {
            Sfx.Play("ui_click");
            _selectedSlot = m.Slot;
            Rebuild();
            Picked?.Invoke(m);
        };
        cell.GuiInput += ev =>
        {
            if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed && mb.DoubleClick)
                DoubleClicked?.Invoke(m);
        };

        cell.SetDragForwarding(
            // Unequipping drags too; dropping it back on the slot it came
            // from does nothing.
            Callable.From<Vector2, Variant>(_ =>
            {
                // Returning an empty Variant refuses the drag, so empty slots and disabled
                // dragging start nothing.
                if (!DragEnabled || artifact is null) return default;
                cell.SetDragPreview(InvUi.DragPreview(artifact.DefId, false, artifact.Name));
                Sfx.Play("ui_select");
                return InvUi.DragData(new InvUi.DragItem("slot", m.Slot));
            }),
            Callable.From<Vector2, Variant, bool>((_, data) =>
            {
                var d = InvUi.FromDrag(data);
                // A drop is refused when the data does not parse, or when an artefact is dragged
                // back onto its own slot. Otherwise CanAccept decides.
                bool ok = d is not null && !(d.Side == "slot" && d.Key == m.Slot)
                    && (CanAccept?.Invoke(m, d) ?? false);
                InvUi.HighlightDrop(ok ? cell : null);
                return ok;
            }),
            Callable.From<Vector2, Variant>((_, data) =>
            {
                // The highlight set by the can-drop check is cleared before Dropped runs.
                InvUi.HighlightDrop(null);
                if (InvUi.FromDrag(data) is { } d) Dropped?.Invoke(m, d);
            }));

        return cell;
    }

    public override void _Notification(int what)
    {
        // When a drag ends, whether it was dropped or cancelled, this clears any highlight left by
        // the can-drop check.
        if (what == NotificationDragEnd) InvUi.HighlightDrop(null);
    }
}
