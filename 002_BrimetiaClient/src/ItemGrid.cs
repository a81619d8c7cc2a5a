/*
 * Shows a set of entries as a tabbed, scrollable grid of square cells that can be clicked and
 * dragged. The constructor builds a title, a row of toggle tabs, a scroll area holding a
 * GridContainer, and a label for when nothing is listed. SetEntries stores the list and selection
 * and refreshes the tab counts. Rebuild then throws away every cell and makes new ones for the
 * current tab's filter, padding the grid with blank slots. Clicks update the selection and raise
 * Picked, CtrlClicked or DoubleClicked, and drags carry a payload tagged with DragSide that
 * another grid accepts through CanDropHere and DropHere, which raises Dropped.
 */
using Godot;

namespace Brimetia.Client;

public partial class ItemGrid : VBoxContainer
{
    /// <summary>
    /// Each tab pairs a button label with the predicate that picks its entries; _tab is an index
    /// into this array and into _tabButtons.
    /// </summary>
    private readonly (string Name, System.Func<GridEntry, bool> Filter)[] _tabs;
    private readonly int _minRows;
    private readonly Label _title;
    private readonly HBoxContainer _tabRow;
    private readonly GridContainer _grid;
    private readonly ScrollContainer _scroll;
    private readonly Label _empty;
    private readonly System.Collections.Generic.List<Button> _tabButtons = new();
    private int _tab;
    private System.Collections.Generic.IReadOnlyList<GridEntry> _entries = System.Array.Empty<GridEntry>();
    private string _selected;

    public event System.Action<GridEntry> Picked;
    public event System.Action<GridEntry> DoubleClicked;
    public event System.Action<GridEntry> CtrlClicked;

    public string Title { set { _title.Text = value; _title.Visible = value.Length > 0; } }
    public bool ShowCounts { get; set; } = true;
    public string EmptyText { get; set; } = "";

    /// <summary>Which side this grid's items sit on; drags carry it.</summary>
    public string DragSide { get; set; }
    public System.Func<GridEntry, bool> CanDrag { get; set; } = _ => true;
    /// <summary>
    /// When this is unset, CanDropHere treats every drag as rejected, so the grid accepts no drops.
    /// </summary>
    internal System.Func<InvUi.DragItem, bool> CanAccept { get; set; }
    internal event System.Action<InvUi.DragItem> Dropped;

    public ItemGrid((string Name, System.Func<GridEntry, bool> Filter)[] tabs, int minRows = 3, int columns = 3)
    {
        _tabs = tabs;
        _minRows = minRows;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddThemeConstantOverride("separation", 6);

        AddChild(_title = new Label { Modulate = InvUi.Accent, Visible = false, ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis });
        _title.AddThemeFontSizeOverride("font_size", 17);

        _tabRow = new HBoxContainer { Visible = tabs.Length > 1 };
        _tabRow.AddThemeConstantOverride("separation", 4);
        var group = new ButtonGroup();
        for (int i = 0; i < tabs.Length; i++)
        {
            int index = i;
            var b = new Button { ToggleMode = true, ButtonGroup = group, ButtonPressed = i == 0,
                FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(0, 38),
                SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipText = true };
            b.AddThemeFontSizeOverride("font_size", 15);
            b.AddThemeColorOverride("font_pressed_color", InvUi.Gold);
            b.AddThemeStyleboxOverride("pressed", InvUi.CellStyle(new Color(0.22f, 0.18f, 0.08f), InvUi.Gold, 4));
            // Switching tabs only re-filters the stored entries; the counts on the tab labels stay
            // as SetEntries last wrote them.
            b.Pressed += () => { Sfx.Play("ui_select"); _tab = index; Rebuild(); };
            _tabButtons.Add(b);
            _tabRow.AddChild(b);
        }
        AddChild(_tabRow);

        _scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _grid = new GridContainer { Columns = columns, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _grid.AddThemeConstantOverride("h_separation", 6);
        _grid.AddThemeConstantOverride("v_separation", 6);
        _scroll.AddChild(_grid);
        _scroll.Resized += () =>
        {
            // The column count follows the scroll width, with 66 per column after 12 of margin and
            // never fewer than 3. For example, a width of 300 gives (288 / 66) = 4 columns, which
            // replaces the columns value passed to the constructor.
            int n = Mathf.Max(3, (int)((_scroll.Size.X - 12) / 66));
            // Rebuilding only when the count changes avoids redoing every cell on each resize.
            if (n != _grid.Columns) { _grid.Columns = n; Rebuild(); }
        };
        AddChild(_scroll);
        // Both the scroll area and the container itself accept drops, so a drop in a gap between
        // cells still lands.
        DropTarget(_scroll);
        DropTarget(this);

        _empty = InvUi.Small("", InvUi.Muted, 15);
        _empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _empty.Visible = false;
        AddChild(_empty);
    }

    public void SetEntries(System.Collections.Generic.IReadOnlyList<GridEntry> entries, string selected)
    {
        _entries = entries;
        _selected = selected;
        for (int i = 0; i < _tabs.Length; i++)
            _tabButtons[i].Text = ShowCounts ? $"{_tabs[i].Name} ({System.Linq.Enumerable.Count(entries, _tabs[i].Filter)})" : _tabs[i].Name;
        Rebuild();
    }

    public void Select(string key)
    {
        _selected = key;
        Rebuild();
    }

    private void Rebuild()
    {
        InvUi.Clear(_grid);
        var shown = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_entries, _tabs[_tab].Filter));
        foreach (var e in shown)
            _grid.AddChild(Cell(e));
        // Empty cells fill out the rows, so every tab is a uniform grid.
        int cols = _grid.Columns;
        // This is a total cell count, not a row count. It rounds shown up to whole rows, with at
        // least _minRows rows. With _minRows 3 and 4 columns, 5 entries give max(12, 8) = 12
        // cells, so 7 blanks, while 14 entries give max(12, 16) = 16 cells, so 2 blanks.
        int rows = Mathf.Max(_minRows * cols, (shown.Count + cols - 1) / cols * cols);
        for (int i = shown.Count; i < rows; i++)
        {
            // Pass lets mouse events reach the parents, and each blank slot is also a drop target.
            var slot = new Panel { CustomMinimumSize = new Vector2(InvUi.Cell, InvUi.Cell), MouseFilter = MouseFilterEnum.Pass };
            DropTarget(slot);
            slot.AddThemeStyleboxOverride("panel", InvUi.CellStyle(new Color(0.09f, 0.09f, 0.12f), new Color(1, 1, 1, 0.08f), 4));
            _grid.AddChild(slot);
        }
        _empty.Text = EmptyText;
        // The empty text appears only when there are no entries at all, not when only the current
        // tab is empty.
        _empty.Visible = _entries.Count == 0 && EmptyText.Length > 0;
    }

    private Control Cell(GridEntry e)
    {
        // Selection is matched by Key, so it survives a new entries list as long as the key is
        // still present.
        bool selected = e.Key == _selected;
        var b = new Button { CustomMinimumSize = new Vector2(InvUi.Cell, InvUi.Cell), FocusMode = FocusModeEnum.None, TooltipText = e.Name };
        // The selected cell gets a gold border, and any other cell gets its own border colour at
        // 0.55 alpha.
        InvUi.Style(b, new Color(0.12f, 0.12f, 0.16f), selected ? InvUi.Gold : e.Border with { A = 0.55f });
        // Art is chosen in order: the item icon, then a still body portrait if the entry is a
        // body, and otherwise nothing, which falls back to initials.
        Control? art = (Control?)InvUi.Icon(e.DefId, InvUi.IconSize) ?? (e.Body ? new Portrait(Portrait.Look.Body, e.DefId) { CustomMinimumSize = new Vector2(52, 52), Still = true } : null);
        if (art != null)
        {
            if (e.Dim) art.Modulate = new Color(1, 1, 1, 0.4f);
            InvUi.Center(b, art);
        }
        else
        {
            var initials = new Label { Text = InvUi.Initials(e.Name), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
            initials.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            b.AddChild(initials);
        }
        // A quantity of 1 or less shows no number.
        if (e.Quantity > 1)
        {
            var qty = new Label { Text = e.Quantity.ToString(), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom, MouseFilter = MouseFilterEnum.Ignore };
            qty.AddThemeFontSizeOverride("font_size", 15);
            qty.AddThemeColorOverride("font_outline_color", Colors.Black);
            qty.AddThemeConstantOverride("outline_size", 5);
            qty.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            qty.OffsetRight = -5; qty.OffsetBottom = -2;
            b.AddChild(qty);
        }
        if (e.Bound)
            b.AddChild(new ColorRect { Color = InvUi.Gold, Size = new Vector2(6, 6), Position = new Vector2(6, 6), MouseFilter = MouseFilterEnum.Ignore });
        // The whole grid is rebuilt to move the highlight before Picked is raised, so handlers run
        // after the new selection is drawn.
        b.Pressed += () => { Sfx.Play("ui_click"); _selected = e.Key; Rebuild(); Picked?.Invoke(e); };
        // Every left click picks; Ctrl+click and a double click raise their own events too.
        b.GuiInput += ev =>
        {
            // Only left-button presses count, and releases and other buttons are ignored.
            if (ev is not InputEventMouseButton mb || mb.ButtonIndex != MouseButton.Left || !mb.Pressed)
                return;
            // Ctrl or Meta takes priority, so a Ctrl double click raises only CtrlClicked.
            if (mb.CtrlPressed || mb.MetaPressed) CtrlClicked?.Invoke(e);
            else if (mb.DoubleClick) DoubleClicked?.Invoke(e);
        };

        // Drag payload rides on the button; drops onto it are handled by the grid.
        b.SetDragForwarding(
            Callable.From((Vector2 _) =>
            {
                // Returning a nil Variant refuses the drag, so a grid with no DragSide never
                // starts drags.
                if (DragSide == null || !CanDrag(e))
                    return default(Variant);
                b.SetDragPreview(InvUi.DragPreview(e.DefId, e.Body, e.Name));
                Sfx.Play("ui_select");
                return InvUi.DragData(new InvUi.DragItem(DragSide, e.Key));
            }),
            Callable.From((Vector2 _, Variant data) => CanDropHere(data)),
            Callable.From((Vector2 _, Variant data) => DropHere(data)));
        return b;
    }

    /// <summary>
    /// The get-drag callable always returns nil, so blank slots and containers only receive drops
    /// and never start drags.
    /// </summary>
    private void DropTarget(Control c) => c.SetDragForwarding(
        Callable.From((Vector2 _) => default(Variant)),
        Callable.From((Vector2 _, Variant data) => CanDropHere(data)),
        Callable.From((Vector2 _, Variant data) => DropHere(data)));

    private bool CanDropHere(Variant data)
    {
        var item = InvUi.FromDrag(data);
        // An item from this grid's own side is refused, so dragging within one grid does nothing.
        bool ok = item != null && item.Side != DragSide && (CanAccept?.Invoke(item) ?? false);
        // Glow which half would take it, so a drop is never a guess.
        InvUi.HighlightDrop(ok ? _scroll : null);
        return ok;
    }

    private void DropHere(Variant data)
    {
        // The highlight is cleared before Dropped is raised, whether or not the payload decodes to
        // an item.
        InvUi.HighlightDrop(null);
        var item = InvUi.FromDrag(data);
        if (item != null) Dropped?.Invoke(item);
    }

    // A drag can end off any drop target, which clears nothing on the
    // source button: without this the glow would stick forever.
    public override void _Notification(int what)
    {
        if (what == NotificationDragEnd)
            InvUi.HighlightDrop(null);
    }
}
