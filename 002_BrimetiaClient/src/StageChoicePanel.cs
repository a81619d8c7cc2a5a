/*
 * Offers the reward choice after a stage elite is beaten. A panel anchored at the bottom centre
 * lists the elite's chest and two buttons: take the chest and leave, or stake it on the boss. The
 * header with its fold button always stays visible, and folding hides only the body. Tab triggers
 * the same fold by emitting the button's Pressed signal. Both choices go through Decide, which
 * plays a sound, raises Decided and queues the panel for freeing.
 */
using System;
using Brimetia.Shared.Net;
using Godot;

namespace Brimetia.Client;

/// <summary>
/// Après une élite d'étape, partir avec le coffre ou le jouer sur le prochain boss.
/// Réduisible.
/// </summary>
public partial class StageChoicePanel : PanelContainer
{
    /// <summary>
    /// Holds everything below the header. FoldText reads its Visible flag, so it must exist before
    /// FoldText is first called.
    /// </summary>
    private VBoxContainer _body;

    private Button _fold;

    private readonly StageChoiceMsg _msg;
    public event Action<StageDecision> Decided;

    public StageChoicePanel(StageChoiceMsg msg)
    {
        _msg = msg;
    }

    public override void _Ready()
    {
        AnchorLeft = 0.5f;
        AnchorRight = 0.5f;
        AnchorTop = 1;
        AnchorBottom = 1;
        // The top and bottom offsets are both -60, and growth goes toward the start. The panel
        // therefore extends upward from 60 px above the bottom edge as content is added, 660 px
        // wide and centred.
        GrowVertical = GrowDirection.Begin;
        OffsetLeft = -330;
        OffsetRight = 330;
        OffsetTop = -60;
        OffsetBottom = -60;
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeStyleboxOverride("panel", DialoguePanel.PanelStyle());

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);
        AddChild(box);

        // L'en-tête reste là repliée.
        var header = new HBoxContainer();
        header.AddChild(
            new Label
            {
                Text = _msg.Elite + " est vaincu",
                ThemeTypeVariation = "HeaderMedium",
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            }
        );
        _fold = new Button
        {
            Text = "Replier",
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(110, 40),
        };
        // Toggles the body, then rebuilds the label so it matches the new state.
        _fold.Pressed += () =>
        {
            _body.Visible = !_body.Visible;
            _fold.Text = FoldText();
        };
        header.AddChild(_fold);
        box.AddChild(header);

        _body = new VBoxContainer();
        _body.AddThemeConstantOverride("separation", 8);
        box.AddChild(_body);

        // Runs only after _body is created, because FoldText dereferences it. This replaces the
        // initial "Replier" with the text that includes the key hint.
        _fold.Text = FoldText();

        _body.AddChild(
            new Label { Text = "Coffre de l'élite :", Modulate = new Color(0.8f, 0.85f, 0.95f) }
        );
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 18);
        // A count above 1 adds a suffix: name "Os" with count 3 shows "Os ×3", while count 1 shows
        // "Os".
        foreach (var (item, name, count) in _msg.Items)
        {
            var row = new HBoxContainer();
            // The icon is added only when InventoryPanel.Icon returns one; otherwise the row holds
            // just the label.
            if (InventoryPanel.Icon(item) is { } ic)
                row.AddChild(ic);
            row.AddChild(
                new Label
                {
                    Text = count > 1 ? $"{name} ×{count}" : name,
                    SizeFlagsVertical = SizeFlags.ShrinkCenter,
                }
            );
            grid.AddChild(row);
        }
        // The placeholder keeps the grid from looking broken when the chest is empty.
        if (_msg.Items.Length == 0)
            grid.AddChild(new Label { Text = "rien cette fois", Modulate = new Color(1, 1, 1, 0.6f) });
        _body.AddChild(grid);

        _body.AddChild(
            new Label
            {
                Text =
                    "Partir : tu emportes ce coffre, retour gratuit. Tenter le boss ("
                    + _msg.Boss
                    + ") : tout ou rien, un seul coffre final qui reprend celui-ci.",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                Modulate = new Color(1, 1, 1, 0.85f),
            }
        );

        var row2 = new HBoxContainer();
        row2.AddThemeConstantOverride("separation", 12);
        var take = new Button
        {
            Text = "Prendre et partir",
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, 56),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        take.Pressed += () => Decide(StageDecision.TakeChest);
        var boss = new Button
        {
            Text = "Tenter le boss",
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, 56),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        boss.AddThemeColorOverride("font_color", new Color(1f, 0.6f, 0.5f));
        boss.Pressed += () => Decide(StageDecision.FaceBoss);
        // The keys are fixed to 1 and 2 here, unlike the hunt board's per-hunt numbering.
        KeyHint.Bind(take, Key.Key1);
        KeyHint.Bind(boss, Key.Key2);
        row2.AddChild(take);
        row2.AddChild(boss);
        _body.AddChild(row2);
    }

    /// <summary>
    /// For example, on a non-touch device with the body shown this gives "[Tab] Replier". On a
    /// touch device with the body folded it gives "Choisir…".
    /// </summary>
    private string FoldText() =>
        (KeyHint.Touch ? "" : "[Tab] ") + (_body.Visible ? "Replier" : "Choisir…");

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is InputEventKey k && k.Pressed && !k.Echo && k.PhysicalKeycode == Key.Tab)
        {
            // Reusing the button's signal keeps Tab and a click going through the same toggle
            // handler.
            _fold.EmitSignal(BaseButton.SignalName.Pressed);
            GetViewport().SetInputAsHandled();
        }
    }

    private void Decide(StageDecision d)
    {
        // Taking the chest plays chest_latch, and facing the boss plays ui_select.
        Sfx.Play(d == StageDecision.TakeChest ? "chest_latch" : "ui_select");
        Decided?.Invoke(d);
        // Subscribers must already be attached, since the panel frees itself right after the
        // single invoke.
        QueueFree();
    }
}
