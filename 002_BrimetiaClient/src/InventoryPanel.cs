/*
 * Shows one inventory window in one of three layouts: the personal chest beside the bag in the
 * city, a hunt chest beside the bag, or a mounting board where artifacts from the personal chest
 * are mounted into the body's slots. _Ready builds the widgets, wires their pick, drag,
 * double-click and ctrl-click events, then starts Load. Each server reply goes through Show into
 * _inv, and Render rebuilds the grids, titles, footer and selection before RenderDetail builds the
 * action buttons for the chosen line. Every change request passes through Run, which blocks
 * overlapping calls with _busy and re-renders from the returned inventory. _side and _key are set
 * before each call so the refreshed view keeps the moved item selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using Godot;

namespace Brimetia.Client;

/// <summary>
/// Fenêtre d'inventaire : coffre personnel et sac, coffre de chasse, ou poste de montage des artefacts.
/// </summary>
public partial class InventoryPanel : PanelContainer
{
    private readonly GameClient _client;
    private readonly Mode _mode;
    private readonly Guid? _incarnation;
    /// <summary>
    /// True for the mounting layout; most later branches test it before looking at _mode.
    /// </summary>
    private readonly bool _montage;
    /// <summary>
    /// Deposit layout: items may only go from the bag into the personal chest, never back out.
    /// </summary>
    private readonly bool _deposit;
    private readonly string _title;
    private readonly string _note;
    /// <summary>
    /// Id of the targeted hunt chest. It changes at runtime: Render sets it in the city when a
    /// leftover hunt chest is found, and CloseReward clears it.
    /// </summary>
    private Guid? _reward;

    private InventoryResponse _inv;
    /// <summary>
    /// Set while a server call is pending; drag checks, double clicks and Run all refuse to act
    /// while it is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Deadline, in seconds since engine start, for the second press of a destroy confirmation.
    /// </summary>
    private double _confirmUntil;
    /// <summary>
    /// Identifies which container and line the pending destroy confirmation belongs to; null means
    /// nothing is armed.
    /// </summary>
    private string _confirmKey;

    /// <summary>Choix courant : côté (« local », « bag » ou « slot ») et clé de la ligne.</summary>
    private string _side, _key;

    /// <summary>
    /// Handed to MountBoard in _Ready, so it must be set in the object initializer before the panel
    /// enters the tree.
    /// </summary>
    public string BodyTemplate { get; init; }

    private Label _status, _summary, _footerText;
    private ItemGrid _localGrid, _bagGrid;
    private MountBoard _board;
    private ItemDetail _detail;
    private VBoxContainer _localBox;
    private Control _localNote;
    private HBoxContainer _footer;
    private Button _takeAll, _leave;

    /// <summary>
    /// Raised by Close and Finish just before the node frees itself.
    /// </summary>
    public event Action Closed;

    public enum Mode { City, Reward }

    public InventoryPanel(GameClient client, Mode mode, Guid? incarnation, Guid? reward = null,
        bool montage = false, string title = null, bool deposit = false, string note = "")
    {
        _title = title;
        // Deposit is dropped unless the panel is a plain city chest: for example Mode.Reward with
        // deposit true, or montage true, both give false.
        _deposit = deposit && !montage && mode == Mode.City;
        _note = note;
        _montage = montage;
        _client = client;
        _mode = mode;
        _incarnation = incarnation;
        _reward = reward;
    }

    /// <summary>Icônes d'artefacts déjà chargées ; <c>null</c> quand l'image n'existe pas.</summary>
    private static readonly Dictionary<string, Texture2D> Icons = new();

    /// <summary>
    /// Returns a new TextureRect around a cached texture, or null when no icon file exists for the
    /// id.
    /// </summary>
    internal static TextureRect Icon(string defId)
    {
        // The cache also stores null for missing files, so ResourceLoader.Exists runs only once
        // per id.
        if (!Icons.TryGetValue(defId, out var texture))
        {
            var path = $"res://assets/icons/{defId}.png";
            if (ResourceLoader.Exists(path))
            {
                var image = GD.Load<Texture2D>(path).GetImage();
                // Integer upscale so the icon fills about 36 pixels. A 16-pixel icon gives 36 / 16
                // = 2, so it becomes 32 pixels. A 64-pixel icon gives 0, which is clamped to 1,
                // and an 8-pixel icon gives 4.
                var scale = Mathf.Clamp(36 / Mathf.Max(image.GetWidth(), image.GetHeight()), 1, 4);
                // Nearest-neighbour keeps pixel art sharp when enlarged.
                image.Resize(image.GetWidth() * scale, image.GetHeight() * scale, Image.Interpolation.Nearest);
                texture = ImageTexture.CreateFromImage(image);
            }
            Icons[defId] = texture;
        }
        if (texture == null) return null;
        return new TextureRect
        {
            Texture = texture,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            CustomMinimumSize = new Vector2(40, 40),
            StretchMode = TextureRect.StretchModeEnum.KeepCentered,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
    }

    public override void _Ready()
    {
        // The title depends on the explicit title first, then Reward mode, then the mounting flag.
        var col = InvUi.Window(this, InvUi.Blue);
        var (header, status) = InvUi.Header(
            _title ?? (_mode == Mode.Reward ? "Coffre de chasse"
                     : _montage ? "Poste de montage" : "Coffre personnel"), Close);
        _status = status;
        // In Reward mode the header's last control is hidden, and _UnhandledInput ignores keys
        // there, so leaving goes through the footer's Finish button.
        if (_mode == Mode.Reward) header.GetChild<Control>(header.GetChildCount() - 1).Visible = false;
        col.AddChild(header);

        _summary = InvUi.Small("", new Color(.8f, .85f, .95f), 15);
        _summary.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _summary.Visible = false;
        col.AddChild(_summary);

        var body = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 12);
        col.AddChild(body);

        var left = InvUi.Frame();
        var right = InvUi.Frame();
        right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        if (_montage)
        {
            left.CustomMinimumSize = new Vector2(300, 0);

            var welcome = _client.Welcome;
            // The portrait style falls back to a plain body when no welcome data is available.
            var look = welcome is null ? Portrait.Look.Body
                     : welcome.Spirit ? Portrait.Look.Spirit
                     : welcome.Rescue ? Portrait.Look.Rescue : Portrait.Look.Body;
            _board = new MountBoard(welcome is null ? "" : welcome.Rescue ? "Corps de secours" : welcome.BodyName, look, BodyTemplate);
            // Picking a slot clears the chest grid's selection so only one side shows as chosen.
            _board.Picked += v => { _localGrid?.Select(null); Pick("slot", v.Slot); };
            left.AddChild(_board);

            // A single tab whose filter accepts every entry; Render already limits the entries to
            // artifacts.
            _localGrid = new ItemGrid(new[] { ("Artefacts", new Func<GridEntry, bool>(_ => true)) }, columns: 3)
            {
                EmptyText = "Aucun artefact dans le coffre. Un artefact porté dans le sac doit d'abord y être déposé.",
            };
            _localGrid.Picked += e => { _board.Select(null); Pick("local", e.Key); };
            right.AddChild(_localGrid);

            // Drag side names match the strings used by Selected, ArtifactOf and CanMountFrom.
            _localGrid.DragSide = "local";
            // Retirer un artefact du tableau se fait d'un geste : on l'attrape et on le lâche dans le coffre.
            _localGrid.CanDrag = e => !_busy;
            _localGrid.CanAccept = AcceptsUnmount;
            _localGrid.Dropped += d => Unmount(d.Key);
            _board.DragEnabled = true;
            // The board accepts a drop from the chest or from another slot when CanMountFrom
            // approves the span and slot kind.
            _board.CanAccept = (m, d) => !_busy && CanMountFrom(d, m);
            // MountFrom handles unmounting the source slot and the target's current artifact
            // before mounting.
            _board.Dropped += (m, d) => MountFrom(d, m);
            // Double clic : monte l'artefact choisi sur le premier emplacement libre qui l'accepte.
            _localGrid.DoubleClicked += e => MountFirstFree(e.Key);
            // Double clic sur un emplacement occupé : l'artefact en est retiré.
            _board.DoubleClicked += m => { if (m.Artifact is not null && !_busy) Unmount(m.Slot); };
        }
        else
        {
            left.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _localBox = new VBoxContainer();
            _localBox.AddThemeConstantOverride("separation", 6);
            _localGrid = new ItemGrid(InvUi.ItemTabs, columns: 3) { ShowCounts = false };
            _localGrid.Picked += e => { _bagGrid?.Select(null); Pick("local", e.Key); };
            _localBox.AddChild(_localGrid);
            _localNote = new VBoxContainer();
            _localBox.AddChild(_localNote);
            left.AddChild(_localBox);

            _bagGrid = new ItemGrid(InvUi.ItemTabs, columns: 3) { ShowCounts = false };
            _bagGrid.Picked += e => { _localGrid?.Select(null); Pick("bag", e.Key); };
            right.AddChild(_bagGrid);

            _localGrid.DragSide = "local";
            _bagGrid.DragSide = "bag";
            // Une ligne de corps ne se déplace pas ; en dépôt, rien ne ressort du coffre.
            _localGrid.CanDrag = e => !_busy && !_deposit && e.Payload is not ItemLine { BodyId: not null };
            _bagGrid.CanDrag = e => !_busy && (e.Payload is not ItemLine { BodyId: not null });
            // The chest side only receives from the bag, and only when the current chest exists
            // and is not a hunt chest, which can only be emptied.
            _localGrid.CanAccept = d => !_busy && d.Side == "bag" && Local(Reward) is { Kind: not "reward" };
            // The bag only receives when it exists; a spirit has no bag, so _inv.Bag is null.
            _bagGrid.CanAccept = d => !_busy && !_deposit && d.Side == "local" && _inv?.Bag is not null;
            // A drop on the chest grid means the line came from the bag, so the transfer source is
            // the bag, and the reverse for the bag grid.
            _localGrid.Dropped += d => TransferWhole("bag", d.Key);
            _bagGrid.Dropped += d => TransferWhole("local", d.Key);
            // Double clic : une unité à la fois.
            _localGrid.DoubleClicked += e => { if (!_deposit) TransferOne("local", e.Key); };
            _bagGrid.DoubleClicked += e => TransferOne("bag", e.Key);
            // Ctrl + clic déplace la ligne entière d'un seul geste.
            _localGrid.CtrlClicked += e => { if (!_busy && !_deposit && e.Payload is not ItemLine { BodyId: not null }) TransferWhole("local", e.Key); };
            _bagGrid.CtrlClicked += e => { if (!_busy && e.Payload is not ItemLine { BodyId: not null } && Local(Reward) is { Kind: not "reward" }) TransferWhole("bag", e.Key); };
        }
        body.AddChild(left);
        body.AddChild(right);

        _detail = new ItemDetail(104);
        col.AddChild(_detail);

        _footer = new HBoxContainer();
        _footer.AddThemeConstantOverride("separation", 12);
        _footerText = InvUi.Small("", InvUi.Muted, 15);
        _footerText.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _footerText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _footer.AddChild(_footerText);
        // Shown only when a hunt chest is targeted; the server response replaces the whole
        // inventory.
        _takeAll = InvUi.Action("Prendre tout ce qui rentre", () =>
        {
            if (_reward is { } id) Run(() => _client.TakeAllAsync(id), "item_take_all");
        }, 260);
        _leave = InvUi.Action("Terminer et rentrer", Finish, 220);
        // Digit keys 1 and 2 trigger the two footer buttons.
        KeyHint.Bind(_takeAll, Key.Key1);
        KeyHint.Bind(_leave, Key.Key2);
        _footer.AddChild(_takeAll);
        _footer.AddChild(_leave);
        col.AddChild(_footer);

        // Not awaited: Load reports its own errors in the status label.
        _ = Load();
    }

    /// <summary>
    /// The error is only written if the panel still exists and is in the tree, since the reply may
    /// arrive after closing.
    /// </summary>
    private async Task Load()
    {
        try { Show(await _client.GetInventoryAsync(_incarnation)); }
        catch (Exception x) { if (IsInstanceValid(this) && IsInsideTree()) _status.Text = "Inventaire indisponible : " + x.Message; }
    }

    /// <summary>Ignorée une fois la fenêtre sortie de l'arbre.</summary>
    private void Show(InventoryResponse inv)
    {
        // Also guards the replies of calls started by Run that finish after the panel was closed.
        if (!IsInstanceValid(this) || !IsInsideTree()) return;
        _inv = inv;
        Render();
    }

    /// <summary>Le coffre de chasse visé : celui de <see cref="_reward"/>, sinon, hors mode Reward, celui
    /// de l'incarnation. Jamais en dépôt.</summary>
    private RewardView Reward => _deposit ? null
        : _inv?.Rewards.FirstOrDefault(r => r.Chest.Id == _reward)
          ?? (_mode == Mode.Reward ? null : _inv?.Rewards.FirstOrDefault(r => r.IncarnationId == _incarnation));

    /// <summary>
    /// In the mounting layout the chest is always the personal one. In Reward mode it is the hunt
    /// chest, which may be null if the server did not return it. In the city it is the hunt chest
    /// only when one is targeted and found. For example, after a disconnect Render sets _reward in
    /// the city, so the left grid shows the leftover hunt chest.
    /// </summary>
    private ContainerView Local(RewardView reward) => _montage ? _inv?.Chest
        : _mode == Mode.Reward || (_reward is not null && reward is not null) ? reward?.Chest
        : _inv?.Chest;

    private void Render()
    {
        // Nothing renders before the first inventory arrives.
        if (_inv is not { } inv) return;
        var bag = inv.Bag;
        var reward = Reward;
        // The hunt summary is hidden in the mounting layout even when a hunt chest exists.
        _summary.Visible = reward?.Summary is not null && !_montage;
        if (reward?.Summary is { } s) _summary.Text =
            $"{s.Hunt} · {string.Join(", ", s.Kills.Select(k => $"{k.Value} {k.Key}"))} · {s.Points} points · "
            + $"{s.BaseTrials + s.SpeedBonus + s.GuaranteedTrials} tirages ({s.BaseTrials} au bilan, "
            + $"{s.SpeedBonus} de rapidité en {s.Seconds:F0} s, {s.GuaranteedTrials} garanti) · "
            + (_mode != Mode.Reward ? $"coffre de chasse en attente jusqu'à {reward.ExpiresAt.ToLocalTime():HH:mm}." : "ce que tu laisses est abandonné en rentrant.");
        // En ville, le coffre de chasse trouvé devient celui que l'on vise.
        if (_mode == Mode.City && reward is not null && !_montage) _reward = reward.Chest.Id;
        // Taking everything needs a bag to receive it, so spirits never see this button.
        _takeAll.Visible = reward is not null && !_montage && bag is not null;
        // Finish closes the hunt chest, so it only appears in Reward mode.
        _leave.Visible = _mode == Mode.Reward;

        var local = Local(reward);
        if (_montage)
        {
            // The board gets the selected slot only when the selection is on the board side.
            _board.SetInventory(inv, _side == "slot" ? _key : null);
            // Le coffre de montage n'accueille que des artefacts.
            _localGrid.SetEntries(
                inv.Chest.Items.Where(i => i.ArtifactId != null).Select(InvUi.Entry).ToList(),
                _side == "local" ? _key : null);
            // Used and capacity come from the whole personal chest, including non-artifact items
            // not listed.
            _localGrid.Title = $"Artefacts du coffre personnel · {inv.Chest.Used} / {inv.Chest.Capacity}";
            _footerText.Text = "";
        }
        else
        {
            // A deposit shows the personal chest by room wording; hunt chests show volume used
            // without a capacity through Title.
            _localGrid.Title = local is null ? "Coffre"
                : _deposit ? $"Coffre personnel, dans ta pièce · {local.Used} / {local.Capacity}"
                : Title(local);
            // A null chest here means the targeted hunt chest was not returned, so the grid says
            // it is closed.
            _localGrid.EmptyText = local is null ? "Ce coffre est refermé." : "";
            _localGrid.SetEntries(local?.Items.Select(InvUi.Entry).ToList() ?? new(),
                _side == "local" ? _key : null);
            _bagGrid.Title = bag is null ? "Sac" : Title(bag);
            // Le sac n'est pas un coffre à part entière pour un esprit : corps absent, pas tiroir vide.
            _bagGrid.EmptyText = bag is null ? "Un esprit ne porte rien. Investis un corps au coffre à corps pour déposer ou prendre des objets." : "";
            _bagGrid.SetEntries(bag?.Items.Select(InvUi.Entry).ToList() ?? new(),
                _side == "bag" ? _key : null);
            RenderLocalNote(reward);
            _footerText.Text = "";
        }
        // The footer hides when it has neither buttons nor text.
        _footer.Visible = _takeAll.Visible || _leave.Visible || _footerText.Text.Length > 0;

        // Quelque chose d'emblée ; un choix encore valable après un rafraîchissement est gardé.
        if (Selected() is null)
        {
            // Reached when nothing is chosen or the chosen key vanished after a refresh. The
            // fallback picks the first occupied slot in the mounting layout. Otherwise it picks
            // the first bag line, then the first chest line.
            _side = null; _key = null;
            if (_montage)
            {
                // Empty slots are never the default; if every slot is empty the selection stays
                // null.
                if (inv.Mounts.FirstOrDefault(m => m.Artifact is not null) is { } slot)
                { _side = "slot"; _key = slot.Slot; }
            }
            else if (_side != "local" && bag is { Items.Length: > 0 })
            { _side = "bag"; _key = InvUi.Key(bag.Items[0]); }
            else if (local is { Items.Length: > 0 })
            { _side = "local"; _key = InvUi.Key(local.Items[0]); }
            else if (bag is { Items.Length: > 0 })
            { _side = "bag"; _key = InvUi.Key(bag.Items[0]); }
            // The grids and board are told explicitly because _side and _key changed without a
            // Pick event.
            _localGrid.Select(_side == "local" ? _key : null);
            _bagGrid?.Select(_side == "bag" ? _key : null);
            _board?.Select(_side == "slot" ? _key : null);
        }
        RenderDetail();
    }

    /// <summary>Sous le coffre : la note de dépôt et, en ville, un coffre de chasse resté ouvert avec
    /// de quoi y renoncer.</summary>
    private void RenderLocalNote(RewardView reward)
    {
        // Rebuilt on every render because the hunt chest warning depends on the latest inventory.
        InvUi.Clear(_localNote);
        if (_deposit && _note.Length > 0)
        {
            var note = InvUi.Small(_note, new Color(.75f, .85f, 1f), 15);
            note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _localNote.AddChild(note);
        }
        // The warning and abandon button only appear in the city when a leftover hunt chest is
        // found.
        if (_mode != Mode.City || reward is null) return;
        var warning = InvUi.Small("Ce coffre de chasse est resté ouvert après une coupure. En revenant au coffre personnel, ce qu'il contient encore sera abandonné.",
            new Color(1f, .85f, .6f), 15);
        warning.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _localNote.AddChild(warning);
        // CloseReward clears _reward before the reload, so the next Render targets the personal
        // chest unless the server still returns a matching hunt chest.
        _localNote.AddChild(InvUi.Action("Revenir au coffre personnel", async () =>
        {
            await CloseReward(reward.Chest.Id);
            await Load();
        }, 260));
    }

    /// <summary>
    /// Hunt chests show only the volume used because they have no meaningful limit here.
    /// </summary>
    private static string Title(ContainerView c) =>
        c.Kind == "reward" ? $"{c.Name} · {c.Used} de volume" : $"{c.Name} · {c.Used} / {c.Capacity}";

    private void Pick(string side, string key)
    {
        // Clearing the confirmation key stops a destroy armed on another line from being confirmed
        // by one press.
        _side = side; _key = key; _confirmKey = null;
        RenderDetail();
    }

    /// <summary>
    /// Returns the chosen line together with its slot when the choice is on the board. For an empty
    /// slot the line part is null. The result is null when the key no longer exists in the current
    /// inventory.
    /// </summary>
    private (ItemLine, MountView)? Selected()
    {
        if (_inv is not { } inv || _key is null) return null;
        return _side switch
        {
            "slot" => inv.Mounts.FirstOrDefault(m => m.Slot == _key) is { } m ? (m.Artifact, m) : null,
            "bag" => inv.Bag?.Items.FirstOrDefault(i => InvUi.Key(i) == _key) is { } i ? (i, null) : null,
            "local" => Local(Reward)?.Items.FirstOrDefault(i => InvUi.Key(i) == _key) is { } c ? (c, null) : null,
            _ => null,
        };
    }

    /// <summary>
    /// Rebuilds the detail area and its buttons from the current selection; it runs after every
    /// pick and every render.
    /// </summary>
    private void RenderDetail()
    {
        if (_inv is not { } inv) return;
        if (Selected() is not { } picked)
        {
            _detail.ShowEmpty(_montage ? "Montage" : "Rien de choisi",
                _montage ? "Choisis un emplacement pour retirer son artefact, ou un artefact du coffre pour le monter."
                : _deposit ? "Choisis un objet du sac pour le confier à Brasque : il rejoint ton coffre personnel."
                : "Choisis un objet dans le coffre ou dans le sac pour le transférer ou le détruire.");
            return;
        }
        var (line, mount) = picked;

        // Board selection: either an empty slot with span info, or a mounted artifact with a
        // remove button.
        if (mount is not null)
        {
            if (line is null)
            {
                _detail.ShowEmpty("Emplacement " + InvUi.SlotName(mount.SlotKind) + " libre",
                    $"Choisis un artefact {InvUi.SlotName(mount.SlotKind)} dans le coffre pour le monter ici. Envergure : {inv.SpanUsed} / {inv.Span}.");
                return;
            }
            _detail.Show(line, "monté");
            var unmount = InvUi.Action("Retirer", () =>
                Run(() => _client.UnmountAsync(_incarnation.Value, mount.Slot), "mount"), 130);
            unmount.TooltipText = "L'artefact retourne dans le coffre personnel.";
            _detail.Actions.AddChild(unmount);
            return;
        }

        if (_montage)
        {
            _detail.Show(line, "dans le coffre");
            // One button per slot of the artifact's kind. A button is disabled when the slot is
            // occupied or the span would overflow. For example, SpanUsed 5, Calibre 3 and Span 7
            // give 8 > 7, so it is disabled.
            foreach (var slot in inv.Mounts.Where(m => m.SlotKind == line.SlotKind))
            {
                // Plusieurs emplacements de même taille : chaque bouton nomme le sien.
                var send = InvUi.Action(inv.Mounts.Count(m => m.SlotKind == line.SlotKind) > 1 ? "Monter · " + slot.Slot : "Monter",
                    () => Run(() => _client.MountAsync(_incarnation.Value, line.ArtifactId.Value, slot.Slot), "mount"), 150);
                send.Disabled = slot.Artifact is not null || inv.SpanUsed + line.Calibre > inv.Span;
                send.TooltipText = slot.Artifact is not null ? "Emplacement occupé : retire d'abord l'artefact en place."
                    : inv.SpanUsed + line.Calibre > inv.Span ? "Envergure insuffisante." : "";
                _detail.Actions.AddChild(send);
            }
            // When no slot matches, a note replaces the buttons.
            if (!inv.Mounts.Any(m => m.SlotKind == line.SlotKind))
                _detail.Actions.AddChild(InvUi.Small("Ce corps n'a pas d'emplacement " + InvUi.SlotName(line.SlotKind) + ".",
                    InvUi.Muted, 15));
            return;
        }

        // Transfer direction: chest lines go to the bag unless depositing, and bag lines go to the
        // chest unless it is a hunt chest.
        var local = Local(Reward);
        bool fromLocal = _side == "local";
        var from = fromLocal ? local : inv.Bag;
        var to = fromLocal ? (_deposit ? null : inv.Bag) : local?.Kind == "reward" ? null : local;
        // Bag lines and personal chest lines can be destroyed, hunt chest lines and deposited
        // lines cannot, and bound lines never.
        bool destroyable = (!fromLocal || (local?.Kind != "reward" && !_deposit)) && !line.Bound;
        _detail.Show(line, fromLocal
            ? (local?.Kind == "reward" ? "dans le coffre de chasse" : "dans le coffre") : "dans le sac");
        // Body lines are shown but get no actions.
        if (line.BodyId is not null) return;
        if (_deposit && fromLocal)
        {
            _detail.Actions.AddChild(InvUi.Small("Déjà au coffre. Pour le reprendre, passe par le coffre de ta pièce.",
                InvUi.Muted, 15));
            return;
        }

        // The spin box starts at the full quantity; lines of one unit have none and Amount returns
        // 1.
        SpinBox qty = null;
        if (line.Quantity > 1)
        {
            qty = new SpinBox
            {
                MinValue = 1, MaxValue = line.Quantity, Value = line.Quantity,
                CustomMinimumSize = new Vector2(110, 44),
            };
            _detail.Actions.AddChild(qty);
        }
        int Amount() => (int)(qty?.Value ?? 1);

        if (to is not null)
        {
            var send = InvUi.Action(to.Kind == "bag" ? "Prendre" : _deposit ? "Confier" : "Déposer", () =>
                Run(() => _client.TransferAsync(from.Id, to.Id, line, Amount()), "item_move"), 130);
            // Predicted volume of the destination, e.g. Used 10, Weight 2, amount 3 gives 16 out
            // of the capacity; it updates as the spin box changes.
            void Tooltip() => send.TooltipText = $"Volume après transfert : {to.Used + line.Weight * Amount()} / {to.Capacity}";
            Tooltip();
            if (qty is not null) qty.ValueChanged += _ => Tooltip();
            _detail.Actions.AddChild(send);
        }

        if (destroyable)
        {
            // Two-step destroy: the first press arms the key for three seconds and relabels the
            // button, and a second press within that window sends the request.
            var destroy = InvUi.Action("Détruire", () => { }, 130);
            destroy.Modulate = new Color(1f, .75f, .7f);
            // The key combines the container id and the line key, so arming one line never
            // confirms another.
            var key = $"{from.Id}:{InvUi.Key(line)}";
            destroy.Pressed += () =>
            {
                if (_confirmKey != key || Time.GetTicksMsec() / 1000.0 > _confirmUntil)
                {
                    _confirmKey = key; _confirmUntil = Time.GetTicksMsec() / 1000.0 + 3;
                    destroy.Text = "Confirmer ?";
                    Sfx.Play("ui_click");
                    return;
                }
                _confirmKey = null;
                Run(() => _client.DestroyAsync(from.Id, line, Amount()), "item_destroy");
            };
            _detail.Actions.AddChild(destroy);
        }
    }

    /// <summary>Appel serveur : interrupteur fermé le temps de la réponse, repère sonore commun.</summary>
    private async void Run(Func<Task<InventoryResponse>> op, string sound)
    {
        // Re-entry is refused, so a second click during a pending call is ignored.
        if (_busy) return;
        _busy = true; _status.Text = "";
        // The sound only plays after a successful reply. InventoryRefused messages are shown as
        // they are, while other errors get a failure prefix.
        try { Show(await op()); Sfx.Play(sound); }
        catch (InventoryRefused x) { _status.Text = x.Message; Sfx.Play("ui_error"); }
        catch (Exception x) { _status.Text = "Échec : " + x.Message; Sfx.Play("ui_error"); }
        finally { _busy = false; }
    }

    /// <summary>Glisser-déposer d'un côté à l'autre : toute la ligne passe, et la sélection la suit.</summary>
    private void TransferWhole(string fromSide, string key)
    {
        // No busy check here; Run refuses the call if one is pending. The whole quantity moves and
        // the selection moves to the destination side.
        if (_inv is not { } inv) return;
        var local = Local(Reward);
        var from = fromSide == "bag" ? inv.Bag : local;
        var to = fromSide == "bag" ? local : _deposit ? null : inv.Bag;
        if (from is null || to is null || from.Items.FirstOrDefault(i => InvUi.Key(i) == key) is not { } line) return;
        _side = fromSide == "bag" ? "local" : "bag"; _key = key;
        Run(() => _client.TransferAsync(from.Id, to.Id, line, line.Quantity), "item_move");
    }

    /// <summary>Double clic : une unité passe de l'autre côté, depuis le coffre comme depuis le sac.</summary>
    private void TransferOne(string fromSide, string key)
    {
        // Hunt chests never receive, deposits never give back, and body lines never move.
        if (_busy || _inv is not { } inv) return;
        var local = Local(Reward);
        var from = fromSide == "bag" ? inv.Bag : local;
        var to = fromSide == "bag" ? (local is { Kind: not "reward" } ? local : null)
                                   : _deposit ? null : inv.Bag;
        if (from is null || to is null
            || from.Items.FirstOrDefault(i => InvUi.Key(i) == key) is not { } line || line.BodyId is not null) return;
        // With more than one unit the line stays in the source, so the selection stays there. For
        // example, 3 units leave 2 behind, while a single unit takes the selection to the other
        // side.
        _side = line.Quantity > 1 ? fromSide : (fromSide == "bag" ? "local" : "bag");
        _key = key;
        Run(() => _client.TransferAsync(from.Id, to.Id, line, 1), "item_move");
    }

    /// <summary>Retire l'artefact d'un emplacement ; il revient au coffre.</summary>
    private void Unmount(string slot)
    {
        // Needs an incarnation; without one nothing is sent.
        if (_incarnation is not { } inc) return;
        // La sélection suit l'artefact retiré dans le coffre.
        if (_inv?.Mounts.FirstOrDefault(m => m.Slot == slot)?.Artifact is { } moved)
        { _side = "local"; _key = InvUi.Key(moved); }
        Run(() => _client.UnmountAsync(inc, slot), "mount");
    }

    /// <summary>
    /// Errors are shown, and _reward is cleared even when the server call failed.
    /// </summary>
    private async Task CloseReward(Guid id)
    {
        // Une erreur serveur est affichée au lieu de sortir de la méthode.
        try { await _client.CloseRewardAsync(id); }
        catch (Exception x) { _status.Text = "Échec : " + x.Message; }
        _reward = null;
    }

    /// <summary>Terminer : referme le coffre de chasse encore ouvert, puis ferme la fenêtre.</summary>
    private async void Finish()
    {
        // _busy is never reset because the node is freed at the end, which blocks any other action
        // meanwhile.
        if (_busy) return;
        _busy = true;
        Sfx.Play("chest_close");
        // The hunt chest is closed before Closed fires, so listeners see it already closed when
        // the call succeeds.
        if (_reward is { } id) await CloseReward(id);
        Closed?.Invoke();
        QueueFree();
    }

    /// <summary>
    /// Unlike Finish, this leaves any targeted hunt chest open.
    /// </summary>
    private void Close()
    {
        Closed?.Invoke();
        QueueFree();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only in the city; repeated key events from a held key are ignored, and the event is
        // marked handled so nothing else reacts to it.
        if (_mode == Mode.City && e is InputEventKey { Pressed: true, Echo: false } k
            && k.PhysicalKeycode is Key.E or Key.Escape)
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>Le coffre n'accepte qu'un artefact monté tiré du tableau.</summary>
    private bool AcceptsUnmount(InvUi.DragItem d) =>
        !_busy && d.Side == "slot"
        && _inv?.Mounts.FirstOrDefault(m => m.Slot == d.Key)?.Artifact is not null;

    /// <summary>
    /// Tries empty slots in board order and mounts into the first that CanMountFrom accepts.
    /// </summary>
    private void MountFirstFree(string key)
    {
        if (_busy || _inv is not { } inv) return;
        var d = new InvUi.DragItem("local", key);
        if (inv.Mounts.FirstOrDefault(m => m.Artifact is null && CanMountFrom(d, m)) is { } slot)
        { MountFrom(d, slot); return; }
        // The error distinguishes a body with a slot of that kind, where the slots are full or the
        // span is short, from a body with no such slot.
        _status.Text = ArtifactOf(d) is { } needs && inv.Mounts.Any(m => m.SlotKind == needs.SlotKind)
            ? "Aucun emplacement libre pour cet artefact (ou envergure insuffisante)." : "Ce corps n'a pas d'emplacement pour cet artefact.";
        Sfx.Play("ui_error");
    }

    /// <summary>Même taille d'emplacement et envergure suffisante : l'artefact en place et celui qui part
    /// du tableau libèrent leur calibre avant que le nouveau s'installe.</summary>
    private bool CanMountFrom(InvUi.DragItem d, MountView target)
    {
        // Span check once the slot is vacated. For example, Span 10, SpanUsed 8, a target holding
        // calibre 3, and an artifact of calibre 4 from the chest: 8 − 3 = 5, and 5 + 4 = 9 ≤ 10,
        // so it is accepted. From another slot, the artifact's own calibre is subtracted too.
        if (_inv is not { } inv || ArtifactOf(d) is not { } artifact || artifact.SlotKind != target.SlotKind) return false;
        int was = target.Artifact?.Calibre ?? 0;
        int spanAfter = inv.SpanUsed - was - (d.Side == "slot" ? artifact.Calibre : 0);
        return spanAfter + artifact.Calibre <= inv.Span;
    }

    /// <summary>
    /// Chest artifacts are always read from the personal chest, independent of Local.
    /// </summary>
    private ItemLine ArtifactOf(InvUi.DragItem d) => d.Side switch
    {
        "local" => _inv?.Chest.Items.FirstOrDefault(i => InvUi.Key(i) == d.Key),
        "slot" => _inv?.Mounts.FirstOrDefault(m => m.Slot == d.Key)?.Artifact,
        _ => null,
    };

    /// <summary>Sortir l'artefact encore en place libère sa place avant que le nouveau ne s'y
    /// installe : sans cela l'envergure serait comptée deux fois contre lui.</summary>
    private void MountFrom(InvUi.DragItem d, MountView target)
    {
        // Requires an incarnation and an artifact id; the selection is moved to the target slot
        // first so the refreshed board keeps it.
        if (_incarnation is not { } inc || ArtifactOf(d) is not { ArtifactId: { } artifact }) return;
        _side = "slot"; _key = target.Slot;
        // Up to three calls in sequence. Only the last reply is shown, and a failure at any step
        // ends in Run's error handling.
        Run(async () =>
        {
            if (d.Side == "slot") await _client.UnmountAsync(inc, d.Key);
            if (target.Artifact is not null) await _client.UnmountAsync(inc, target.Slot);
            return await _client.MountAsync(inc, artifact, target.Slot);
        }, "mount");
    }
}
