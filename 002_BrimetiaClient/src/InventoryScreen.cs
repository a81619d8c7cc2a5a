using System;
using System.Linq;
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using Godot;

namespace Brimetia.Client;

/// <summary>
/// L'inventaire (I) : une fenêtre, un corps — le panneau écu à gauche, et tout le reste.
/// - Le panneau écu montre ce qui est équipé, sur la silhouette du corps (cf. <see cref="MountBoard"/>).
/// - Le sac est une grille d'icônes (cf. <see cref="ItemGrid"/>) ; le détail d'un objet — en haut,
///   son visuel et son nom — descend en dessous pour donner à la grille toute la largeur.
///   Le poids s'affiche en barre.
/// - Le coffre partagé n'est pas ici : on y va à pied (le marqueur en forêt), qu'il soit pris ou pas.
///
/// Un esprit désincarné n'a pas d'inventaire — le sac est vide.
/// </summary>
public partial class InventoryScreen : PanelContainer
{
    private readonly GameClient _client;
    private readonly Guid? _incarnation;
    private readonly string _bodyName;
    private readonly Portrait.Look _look;
    private readonly string? _body;
    private InventoryResponse? _inv;
    private string? _selected;

    private Label _status = null!;
    private Label _weightText = null!, _chestText = null!;
    private MountBoard _board = null!;
    private ItemGrid _grid = null!;
    private ItemDetail _detail = null!;
    private ProgressBar _weight = null!;

    public event Action? Closed;

    public InventoryScreen(GameClient client, Guid? incarnation, string bodyName, Portrait.Look look,
        string? body = null)
    {
        _body = body;
        _client = client;
        _incarnation = incarnation;
        _bodyName = bodyName;
        _look = look;
    }

    public override void _Ready()
    {
        var root = InvUi.Window(this, InvUi.Blue);
        var (header, status) = InvUi.Header("Inventaire", Close);
        _status = status;
        root.AddChild(header);

        var body = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 12);
        root.AddChild(body);

        var leftPanel = InvUi.Frame();
        leftPanel.CustomMinimumSize = new Vector2(300, 0);
        _board = new MountBoard(_bodyName, _look, _body);
        _board.Picked += m =>
        {
            if (m.Artifact is { } artifact)
            {
                // Picking on the board clears the grid selection, and the reverse below, so only
                // one item looks selected.
                _grid.Select(null);
                _detail.Show(artifact, "monté");
            }
        };
        leftPanel.AddChild(_board);
        body.AddChild(leftPanel);

        var rightPanel = InvUi.Frame();
        rightPanel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var right = new VBoxContainer();
        right.AddThemeConstantOverride("separation", 8);
        rightPanel.AddChild(right);

        _grid = new ItemGrid(InvUi.ItemTabs, columns: 3);
        _grid.Picked += e =>
        {
            _board.Select(null);
            _selected = e.Key;
            _detail.Show((ItemLine)e.Payload!, null);
        };
        right.AddChild(_grid);
        _detail = new ItemDetail(104);
        right.AddChild(_detail);

        body.AddChild(rightPanel);

        var footer = new HBoxContainer();
        footer.AddThemeConstantOverride("separation", 12);
        footer.AddChild(new Label { Text = "Poids", Modulate = InvUi.Accent });
        _weight = InvUi.Bar(new Color(0.85f, 0.65f, 0.30f));
        _weight.CustomMinimumSize = new Vector2(220, 18);
        footer.AddChild(_weight);
        _weightText = new Label();
        footer.AddChild(_weightText);
        _chestText = InvUi.Small("", InvUi.Muted);
        footer.AddChild(_chestText);
        root.AddChild(footer);

        Sfx.Play("ui_select");
        // Not awaited; Load catches its own exceptions and reports them in the header status.
        _ = Load();
    }

    private async System.Threading.Tasks.Task Load()
    {
        try
        {
            _inv = await _client.GetInventoryAsync(_incarnation);
            // The screen can be closed and freed while the request is pending, so after the await
            // nothing may touch its nodes unless it is still in the tree.
            if (!IsInstanceValid(this) || !IsInsideTree()) return;
            Render();
        }
        catch (Exception e)
        {
            // Same guard on the failure path: a closed screen shows no error.
            if (IsInstanceValid(this) && IsInsideTree()) _status.Text = "Inventaire indisponible : " + e.Message;
        }
    }

    private void Render()
    {
        var inv = _inv;
        if (inv == null) return;
        var bag = inv.Bag;
        // A missing bag is treated as an empty list; below, a null bag is what tells a disembodied
        // spirit from an empty bag.
        var items = bag?.Items ?? Array.Empty<ItemLine>();

        // Détail au démarrage : l'objet monté s'il y en a, sinon le premier du sac.
        var equipped = inv.Mounts.FirstOrDefault(m => m.Artifact != null);
        string? equippedSlot = null;
        if (equipped?.Artifact is { } art)
        {
            equippedSlot = equipped.Slot;
            _detail.Show(art, "monté");
        }
        else if (items.Length > 0)
        {
            // Set before SetEntries so the grid highlights the item shown in the detail, but only
            // when nothing equipped took the detail.
            _selected = InvUi.Key(items[0]);
            _detail.Show(items[0]);
        }
        else if (bag == null)
            _detail.ShowEmpty("Esprit sans corps", "Un esprit ne porte rien : investis un corps au coffre à corps pour avoir un sac.");
        else
            _detail.ShowEmpty("Sac vide", "Les ressources gagnées en chasse et les objets pris au coffre apparaissent ici.");

        _board.SetInventory(inv, equippedSlot);
        _grid.SetEntries(items.Select(InvUi.Entry).ToList(), _selected);

        if (bag == null)
        {
            _weight.Value = 0;
            _weightText.Text = "rien";
        }
        else
        {
            // Keeps the maximum at least 1, so a zero-capacity bag still gives the bar a usable
            // range.
            _weight.MaxValue = Mathf.Max(1, bag.Capacity);
            // The bar is clamped to full when overloaded, while the text keeps the real numbers
            // and turns red, e.g. 130 used of 100 shows a full bar and "130 / 100".
            _weight.Value = Mathf.Min(bag.Used, bag.Capacity);
            _weightText.Text = $"{bag.Used} / {bag.Capacity}";
            _weightText.Modulate = bag.Used > bag.Capacity ? new Color(1f, 0.5f, 0.45f) : Colors.White;
        }
        // Plural only above one item: 0 and 1 stay singular.
        _chestText.Text = $"Coffre personnel : {inv.Chest.Items.Length} objet{(inv.Chest.Items.Length > 1 ? "s" : "")} · {inv.Chest.Used} / {inv.Chest.Capacity}";
    }

    private void Close()
    {
        Sfx.Play("ui_click");
        Closed?.Invoke();
        QueueFree();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Echo is ignored so holding the key does not close repeatedly.
        if (e is InputEventKey { Pressed: true, Echo: false } k && (k.PhysicalKeycode == Key.I || k.PhysicalKeycode == Key.Escape))
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }
}
