/*
 * Shows a crafting panel: a filterable grid of recipes on the left, the selected recipe's output,
 * ingredients and quantity controls on the right, and the bag usage below. All server calls go
 * through Run, which loads the workshop state in _Ready and after each craft, stores the response
 * in _state and re-renders. Render rebuilds the grid only when the category list changes, then
 * settles the selection and calls RenderDetail, which rebuilds the right column from scratch on
 * every call. The _busy flag allows one request at a time and disables the craft button while it
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using Godot;

namespace Brimetia.Client;

public partial class WorkshopPanel : PanelContainer
{
    private readonly GameClient _client;
    private readonly string _title, _note;
    /// <summary>
    /// Last workshop response; it stays null until the first load returns, and Render does nothing
    /// while it is null.
    /// </summary>
    private WorkshopResponse? _state;
    /// <summary>
    /// Id of the recipe shown in the detail column; it is kept across reloads as long as a recipe
    /// with that Id still exists.
    /// </summary>
    private string? _selected;
    private bool _busy;
    /// <summary>
    /// The "|"-joined category list the current grid was built for, so a reload that only changes
    /// counts reuses the grid.
    /// </summary>
    private string _categories = "";
    /// <summary>
    /// Set in _Ready, so none of the UI fields may be used before the node enters the tree.
    /// </summary>
    private PanelContainer _left = null!;
    private ItemGrid _grid = null!;
    private VBoxContainer _detail = null!;
    private Label _bag = null!, _status = null!;
    public event Action? Closed;

    public WorkshopPanel(GameClient client, string title, string note)
    {
        _client = client;
        // An empty title falls back to "Atelier".
        _title = title.Length > 0 ? title : "Atelier";
        _note = note;
    }

    public override void _Ready()
    {
        var root = InvUi.Window(this, InvUi.Amber, new Color(0.08f, 0.07f, 0.06f, 0.97f));
        var (header, status) = InvUi.Header(_title, Close);
        _status = status;
        root.AddChild(header);

        var split = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        split.AddThemeConstantOverride("separation", 12);
        _left = InvUi.Frame();
        _left.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        split.AddChild(_left);
        var right = InvUi.Frame();
        right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        right.SizeFlagsStretchRatio = 1.15f;
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _detail = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _detail.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_detail);
        right.AddChild(scroll);
        split.AddChild(right);
        root.AddChild(split);

        _bag = InvUi.Small("", InvUi.Muted);
        _bag.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        root.AddChild(_bag);

        // The initial load passes no sound, so the status line stays untouched and no craft
        // message appears.
        Run(() => _client.GetWorkshopAsync(), null);
    }

    /// <summary>
    /// Craftable recipes (Max &gt; 0) are gold and the rest grey; the recipe rides along as payload
    /// so category filters can read it back.
    /// </summary>
    private static GridEntry Entry(RecipeView r) => new(r.Id, r.OutputId, r.Name, 0,
        r.Max > 0 ? InvUi.Gold : new Color(0.5f, 0.5f, 0.5f), r.Max == 0, false, r.Category == "corps", r);

    private void Render()
    {
        if (_state is not { } state) return;
        _bag.Text = (state.Bag is { } b ? $"Sac {b.Used} / {b.Capacity}" : "Aucun corps investi : rien à fabriquer.")
            + (_note.Length > 0 ? " · " + _note : "");
        // Categories keep their order of first appearance and empty ones are dropped; recipes in
        // "outils", "corps", "outils" give the signature "outils|corps".
        var categories = state.Recipes.Select(r => r.Category).Where(c => c.Length > 0).Distinct().ToList();
        var signature = string.Join("|", categories);
        if (_grid == null || signature != _categories)
        {
            // Catalogue item-shaped: a filter per category, the cells showing each
            // recipe's own item (or the body it rebuilds).
            _categories = signature;
            _grid?.QueueFree();
            var filters = new List<(string, Func<GridEntry, bool>)> { ("Tout", _ => true) };
            // Per-category tabs appear only with two or more categories; c[0] is safe because
            // empty categories were filtered out, and "corps" becomes the label "Corps".
            if (categories.Count > 1)
                filters.AddRange(categories.Select(c => ((
                    char.ToUpperInvariant(c[0]) + c[1..]),
                    (Func<GridEntry, bool>)(e => ((RecipeView)e.Payload!).Category == c))));
            _grid = new ItemGrid(filters.ToArray(), 3) { EmptyText = "Aucune recette.", ShowCounts = false };
            // Picking changes only the selection and redraws the detail column; the grid itself is
            // not rebuilt.
            _grid.Picked += e => { _selected = e.Key; RenderDetail(); };
            _left.AddChild(_grid);
        }
        // If the selection is gone, the first craftable recipe is chosen, else the first recipe,
        // else null for an empty list, which leaves the detail column empty.
        if (_selected == null || state.Recipes.All(r => r.Id != _selected))
            _selected = state.Recipes.FirstOrDefault(r => r.Max > 0)?.Id ?? state.Recipes.FirstOrDefault()?.Id;
        _grid.SetEntries(state.Recipes.Select(Entry).ToList(), _selected);
        RenderDetail();
    }

    private void RenderDetail()
    {
        InvUi.Clear(_detail);
        // Returns early with nothing shown when there is no state or no recipe matches the
        // selection.
        var r = _state?.Recipes.FirstOrDefault(r => r.Id == _selected);
        if (r is null) return;
        // A null bag is the "no body invested" case Render reports; the craft tooltip is then left
        // empty.
        var bag = _state!.Bag;

        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 12);
        var iconHolder = new CenterContainer { CustomMinimumSize = new Vector2(72, 72) };
        // The output icon is preferred; body recipes without one fall back to a still portrait,
        // and other recipes get an empty holder.
        if (InvUi.Icon(r.OutputId, 64) is { } oicon) iconHolder.AddChild(oicon);
        else if (r.Category == "corps")
            iconHolder.AddChild(new Portrait(Portrait.Look.Body, r.OutputId)
            {
                CustomMinimumSize = new Vector2(64, 64),
                Still = true // an illustration, not a live character in the panel
            });
        head.AddChild(iconHolder);
        var titles = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        titles.AddChild(new Label { Text = r.OutputName, Modulate = InvUi.Gold, AutowrapMode = TextServer.AutowrapMode.WordSmart });
        // A recipe in "corps" with output weight 3 reads "Corps · poids 3"; with no category only
        // "poids 3" is shown.
        titles.AddChild(InvUi.Small($"{(r.Category.Length > 0 ? char.ToUpperInvariant(r.Category[0]) + r.Category[1..] + " · " : "")}poids {r.OutputWeight}", InvUi.Accent));
        head.AddChild(titles);
        _detail.AddChild(head);

        if (r.Summary.Length > 0) _detail.AddChild(Text(r.Summary, new Color(0.85f, 0.85f, 0.9f)));
        if (r.Details.Length > 0) _detail.AddChild(Text(r.Details, new Color(0.75f, 0.9f, 0.75f)));

        // Ingredients: one cell per distinct item, "have/need".
        var ingredients = new HFlowContainer();
        ingredients.AddThemeConstantOverride("h_separation", 6);
        ingredients.AddThemeConstantOverride("v_separation", 6);
        foreach (var ing in r.Ingredients) ingredients.AddChild(Ingredient(ing));
        _detail.AddChild(ingredients);

        if (r.Blocked is { Length: > 0 } blocked)
            _detail.AddChild(Text(blocked, new Color(1f, 0.8f, 0.5f)));

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        // The SpinBox range stays valid even for an uncraftable recipe: Max 0 gives a 1..1 range
        // with the craft button disabled.
        int max = Math.Max(r.Max, 1);
        var qty = new SpinBox { MinValue = 1, MaxValue = max, Value = 1, CustomMinimumSize = new Vector2(110, 44), Editable = r.Max > 1 };
        // The placeholder handlers do nothing; the real behaviour is attached through Pressed
        // below.
        var maxButton = InvUi.Action("Max", () => { }, 70);
        maxButton.Disabled = r.Max <= 1;
        var craft = InvUi.Action("Fabriquer × 1", () => { }, 180);
        // _busy is read when the column is built, which is why Run calls Render before awaiting
        // the server.
        craft.Disabled = r.Max < 1 || _busy;
        // What the pull will actually weigh, so the player sees the lightening while picking.
        void Show() { int q = (int)qty.Value; craft.Text = $"Fabriquer × {q}"; craft.TooltipText = bag == null ? "" :
            $"Produit : {r.OutputWeight * q} de poids (les ingrédients consommés libèrent leur place)"; }
        qty.ValueChanged += _ => Show();
        maxButton.Pressed += () => qty.Value = max;
        // Sends the recipe's Id and Version with the chosen quantity; the non-null sound marks
        // this Run as a craft, which turns on the status messages.
        craft.Pressed += () => Run(
            () => _client.CraftAsync(r.Id, r.Version, (int)qty.Value), "item_move");
        actions.AddChild(qty);
        actions.AddChild(maxButton);
        actions.AddChild(craft);
        _detail.AddChild(actions);
        Show();
    }

    /// <summary>One ingredient: its icon, have / need.</summary>
    private static Control Ingredient(IngredientView ing)
    {
        // Drives both the green or red border and the colour of the count.
        bool enough = ing.Have >= ing.Need;
        var cell = new VBoxContainer
        {
            TooltipText = $"{ing.Name} : {ing.Have} / {ing.Need}",
            MouseFilter = Control.MouseFilterEnum.Pass
        };
        cell.AddThemeConstantOverride("separation", 0);
        var icon = new PanelContainer
        {
            CustomMinimumSize = new Vector2(60, 60),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        icon.AddThemeStyleboxOverride("panel", InvUi.CellStyle(
            new Color(0.12f, 0.12f, 0.16f), enough ? new Color(0.5f, 0.8f, 0.5f, 0.7f) : new Color(1f, 0.5f, 0.45f, 0.8f)));
        if (InvUi.Icon(ing.DefId, InvUi.IconSize) is { } tex) InvUi.Center(icon, tex);
        cell.AddChild(icon);
        var count = InvUi.Small($"{ing.Have}/{ing.Need}", enough ? Colors.White : new Color(1f, 0.65f, 0.55f));
        count.HorizontalAlignment = HorizontalAlignment.Center;
        cell.AddChild(count);
        return cell;
    }

    private static Label Text(string text, Color color)
    {
        var label = InvUi.Small(text, color);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return label;
    }

    private async void Run(Func<Task<WorkshopResponse>> op, string? sound)
    {
        // A second call during a request, such as a double click on craft, is dropped silently.
        if (_busy) return;
        _busy = true;
        if (sound != null) { _status.Modulate = new Color(0.8f, 0.85f, 0.95f); _status.Text = "Fabrication en cours…"; }
        // Renders before the await so the craft button is redrawn disabled while the request runs.
        Render();
        try
        {
            var result = await op();
            // The panel may have been closed during the await; the result is then discarded,
            // though finally still clears _busy.
            if (!IsInstanceValid(this) || !IsInsideTree()) return;
            _state = result;
            // The status line is cleared when the response names no crafted item.
            if (sound != null) _status.Text = result.Crafted is { Length: > 0 } crafted ? "Fabriqué : " + crafted + ". C'est dans ton sac." : "";
            if (sound != null) Sfx.Play(sound);
        }
        catch (InventoryRefused refused) { if (IsInstanceValid(this) && IsInsideTree()) { _status.Modulate = new Color(1f, 0.7f, 0.6f); _status.Text = refused.Message; Sfx.Play("ui_error"); } }
        catch (Exception ex) { if (IsInstanceValid(this) && IsInsideTree()) { _status.Modulate = new Color(1f, 0.7f, 0.6f); _status.Text = "Échec : " + ex.Message; Sfx.Play("ui_error"); } }
        finally { _busy = false; if (IsInstanceValid(this) && IsInsideTree()) Render(); }
        // Stale version: reload and carry on.
        if (sound != null && _state != null && IsInstanceValid(this) && IsInsideTree() && _status.Text.Contains("vient de changer"))
            Run(() => _client.GetWorkshopAsync(), null);
    }

    private void Close()
    {
        // Listeners are notified before QueueFree, while the panel is still valid.
        Closed?.Invoke();
        QueueFree();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Physical E or Escape closes the panel; key repeats are ignored.
        if (e is InputEventKey { Pressed: true, Echo: false } key
            && (key.PhysicalKeycode == Key.E || key.PhysicalKeycode == Key.Escape))
        {
            Close();
            // Marks the press as handled so the same key press does not reach other nodes.
            GetViewport().SetInputAsHandled();
        }
    }
}
