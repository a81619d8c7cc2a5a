using System;
using System.Linq;
using System.Threading.Tasks;
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using Godot;

namespace Brimetia.Client;

/// <summary>
/// Le coffre à corps. Un corps n'est pas un corps tant que ce coffre
/// n'existe pas : c'est lui qui porte les PV au-delà de la mort du
/// corps précédent. Le serveur tient l'inventaire, jamais
/// le client : chaque déplacement passe par son autorité, qui vérifie
/// les poids, refuse l'impossible et réévalue les cassures.
/// </summary>
public partial class BodyPanel : PanelContainer
{
    private readonly OpenPanelMsg _msg;
    // Esprit : un PC de booth n'a pas de corps à changer.
    private readonly bool _spirit;
    // Null en test : la fiche isolée n'a alors ni action ni état live.
    private readonly GameClient _client;
    private BodiesResponse _state;
    private VBoxContainer _list;
    private Label _status;
    private bool _busy;

    public event Action<Guid> Chosen;
    public event Action Left;

    public BodyPanel(OpenPanelMsg msg, bool spirit, GameClient client = null)
    {
        _msg = msg; _spirit = spirit; _client = client;
    }

    public override void _Ready()
    {
        AnchorLeft = 0f; AnchorRight = 1f; AnchorTop = 0f; AnchorBottom = 1f;
        OffsetLeft = 24f; OffsetRight = -24f; OffsetTop = 96f; OffsetBottom = -24f;
        // Stop keeps clicks on the panel from reaching whatever lies beneath it.
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeStyleboxOverride("panel", DialoguePanel.PanelStyle());

        var outer = new VBoxContainer();
        outer.AddThemeConstantOverride("separation", 10);
        AddChild(outer);

        outer.AddChild(new Label
        {
            Text = _msg.Title.Length > 0 ? _msg.Title : "Coffre à corps",
            ThemeTypeVariation = "HeaderMedium",
        });
        if (_msg.Note.Length > 0)
            outer.AddChild(new Label
            { Text = _msg.Note, AutowrapMode = TextServer.AutowrapMode.WordSmart, Modulate = new Color(0.8f, 0.85f, 0.95f) });

        var scroll = new ScrollContainer
        { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_list);
        outer.AddChild(scroll);

        _status = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, Modulate = new Color(1f, 0.7f, 0.6f) };
        outer.AddChild(_status);

        var close = new Button { Text = _spirit ? "Plus tard" : "Fermer", FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, 48) };
        close.Pressed += Close;
        outer.AddChild(close);

        Render();
        // Le contenu des corps est secret hors du coffre : un esprit,
        // ou un PC resté en attente pendant un changement de chapitre,
        // en redemande l'état. La fiche isolée (test) n'a pas de client.
        if (_client != null)
            Run(() => _client.GetBodiesAsync(), null);
    }

    private void Render()
    {
        // QueueFree frees the old rows only at the end of the frame. The new rows are added
        // alongside them until then.
        foreach (Node old in _list.GetChildren()) old.QueueFree();
        // L'état confirmé du coffre ; sans lui, les corps portés par
        // l'ordre d'ouverture.
        var rows = (_state?.Chest
            .Select(b => (b.Id, b.Name, b.Hp, b.MaxHp, b.Items, b.Weight, b.Details))
            ?? _msg.Bodies.Select(b => (b.Id, b.Name, b.Hp, b.MaxHp, b.Items, 0, "")))
            .ToList();
        if (_state != null)
            _list.AddChild(Small($"Coffre à corps · {_state.Chest.Length} / {_state.Slots} places"
                + (_spirit ? "" : $" · sac {_state.BagUsed} / {_state.BagCapacity}")));
        // Déposer le propre corps investi tue : il est venu seul, sac
        // vide s'il vient du coffre. Le geste reste possible — l'autorité
        // refuse un sac non vide — mais il est signé.
        WelcomeMsg me = _client?.Welcome;
        if (me != null && !me.Spirit && !me.Rescue && _state != null)
        {
            var leaveRow = new HBoxContainer();
            leaveRow.AddThemeConstantOverride("separation", 8);
            leaveRow.AddChild(new Label { Text =
                $"Corps investi : {me.BodyName}\n" +
                "Le ranger ici (sac vide) fait de toi un esprit : sans corps, plus de chasse.",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = SizeFlags.ExpandFill, Modulate = new Color(0.8f, 0.9f, 1f) });
            var leave = new Button { Text = "Ranger ce corps", FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(200, 48),
                Disabled = _state.Chest.Length >= _state.Slots || _state.BagUsed > 0 || _state.Carried.Length != 0,
                TooltipText = _state.Chest.Length >= _state.Slots ? "Ton coffre à corps est plein."
                    : (_state.BagUsed > 0 || _state.Carried.Length != 0) ? "Vide d'abord le sac de ce corps." : "" };
            leave.Pressed += () =>
            {
                Sfx.Play("altar_close");
                // The panel only raises Left. Storing the body and becoming a spirit happen in the
                // listener.
                Left?.Invoke();
            };
            leaveRow.AddChild(leave);
            _list.AddChild(leaveRow);
        }
        int row = 0;
        foreach (var (id, name, hp, maxHp, items, weight, details) in rows)
        {
            var wrap = new VBoxContainer();
            wrap.AddThemeConstantOverride("separation", 2);
            var line = new HBoxContainer();
            line.AddThemeConstantOverride("separation", 8);
            line.AddChild(new Label { Text = $"{name} · {hp:F0}/{maxHp:F0} PV" + "\nporte : "
                    + (items.Length > 0 ? string.Join(", ", items) : "rien"),
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = SizeFlags.ExpandFill });
            var pick = new Button { Text = "Investir", FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(130, 48) };
            Guid chosen = id;
            pick.Pressed += () =>
            {
                Sfx.Play("incarnate");
                Chosen?.Invoke(chosen);
            };
            // The row index picks the number key. Rows for which KeyHint.Number gives no key stay
            // mouse-only.
            int slot = row++;
            if (KeyHint.Number(slot) is Key pickKey) KeyHint.Bind(pick, pickKey);
            line.AddChild(pick);
            // Only bodies with a positive weight can be taken, and only by a player in a body with
            // live state.
            if (_client != null && _state != null && !_spirit && weight > 0)
            {
                var take = new Button { Text = "Prendre dans le sac", FocusMode = FocusModeEnum.None,
                    CustomMinimumSize = new Vector2(200, 48),
                    TooltipText = $"Poids {weight} · sac après : {_state.BagUsed + weight} / {_state.BagCapacity}" };
                take.Pressed += () => Run(() => _client.TakeBodyAsync(chosen), "item_move");
                line.AddChild(take);
            }
            wrap.AddChild(line);
            if (details.Length > 0)
                wrap.AddChild(Small(details + (weight > 0 ? $" · poids {weight}" : "")));
            _list.AddChild(wrap);
        }
        if (rows.Count == 0)
            _list.AddChild(new Label { Text = "Ton coffre à corps est vide." });
        // Ce que tu portes en ce moment : le ranger au coffre, le seul
        // moyen de grossir les places.
        if (_state != null && _state.Carried is { Length: > 0 } && _client != null)
        {
            _list.AddChild(new Label
            { Text = "Dans ton sac", Modulate = new Color(0.7f, 0.85f, 1f) });
            foreach (BodyView carried in _state.Carried)
            {
                var rowBag = new HBoxContainer();
                rowBag.AddThemeConstantOverride("separation", 8);
                rowBag.AddChild(new Label
                {
                    Text = $"{carried.Name} · poids {carried.Weight}"
                        + (carried.Details.Length > 0 ? "\n" + carried.Details : ""),
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                });
                Guid id = carried.Id;
                var store = new Button { Text = "Ranger au coffre", FocusMode = FocusModeEnum.None,
                    CustomMinimumSize = new Vector2(180, 48), Disabled = _state.Chest.Length >= _state.Slots };
                if (store.Disabled) store.TooltipText = "Ton coffre à corps est plein.";
                store.Pressed += () => Run(() => _client.StoreBodyAsync(id), "item_move");
                rowBag.AddChild(store);
                _list.AddChild(rowBag);
            }
        }
    }

    private static Label Small(string text)
    {
        var label = new Label
        { Text = text, Modulate = new Color(1f, 1f, 1f, 0.65f),
            AutowrapMode = TextServer.AutowrapMode.WordSmart };
        label.AddThemeFontSizeOverride("font_size", 16);
        return label;
    }

    /// <summary>
    /// Un déplacement passe par l'autorité : on écrit l'état servi,
    /// ou l'ordre annulé (inventaire refusé, esprit, autre coffre).
    /// </summary>
    private async void Run(Func<Task<BodiesResponse>> op, string sound)
    {
        // A second action started while one is pending is dropped, not queued. The flag is cleared
        // in finally, including on the early return below.
        if (_busy) return;
        _busy = true;
        _status.Text = "";
        try
        {
            // The answer is stored before the tree check, so a reply that arrives after closing
            // still replaces _state. Only the redraw and the sound are skipped.
            _state = await op();
            // Fermé ou changé de chapitre pendant l'appel : l'état
            // reçu ne s'affiche sur aucun écran.
            if (!IsInstanceValid(this) || !IsInsideTree()) return;
            Render();
            if (sound != null) Sfx.Play(sound);
        }
        catch (InventoryRefused refused)
        {
            // A server refusal is shown whatever the sound, as long as the panel is still on
            // screen.
            if (IsInstanceValid(this) && IsInsideTree())
            {
                _status.Text = refused.Message;
                Sfx.Play("ui_error");
            }
        }
        catch (Exception ex)
        {
            // Other failures are shown only for player moves. The opening fetch passes a null
            // sound, so if it fails, the panel quietly keeps the bodies from the open message.
            if (IsInstanceValid(this) && IsInsideTree() && sound != null)
            {
                _status.Text = "Échec : " + ex.Message;
                Sfx.Play("ui_error");
            }
        }
        finally
        {
            _busy = false;
        }
    }

    public void Close()
    {
        Sfx.Play("altar_close");
        QueueFree();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is InputEventKey key && key.Pressed && !key.Echo
            && key.PhysicalKeycode == Key.Escape)
        {
            Close();
            // Marked handled so the same Escape press reaches no other handler.
            GetViewport().SetInputAsHandled();
        }
    }
}
