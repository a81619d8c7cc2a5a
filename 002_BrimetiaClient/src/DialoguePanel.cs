using Godot;
using System;
using System.Collections.Generic;
using Brimetia.Shared.Net;

namespace Brimetia.Client;

public partial class DialoguePanel : PanelContainer
{
    private readonly Queue<string> _lines = new();
    private Label _speaker = null!, _line = null!;
    private Button _next = null!;
    // Choices share the same panel, swapping out the footer button.
    private string[] _choices = Array.Empty<string>();
    private HFlowContainer _choiceRow = null!;
    private int _token, _choiceToken;   // token of a pending reply, while open / while choosing

    // A dialogue opens the instant its box is dismissed, so the click that
    // dismissed it doubles as the first advance — swallowing later lines
    // in one click. The guard ignores the open moment: only a click
    // deliberately made *after* the line appeared advances.
    private const ulong GuardMs = 350;
    private ulong _shownAtMs;

    /// <summary>The panel style shared by every dialogue screen.</summary>
    public static StyleBoxFlat PanelStyle() => new StyleBoxFlat
    {
        BgColor = new Color(0.07f, 0.07f, 0.10f, 0.94f),
        BorderColor = new Color(0.45f, 0.6f, 0.8f, 0.6f),
        BorderWidthBottom = 2, BorderWidthTop = 2, BorderWidthLeft = 2, BorderWidthRight = 2,
        CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6, CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
        ContentMarginLeft = 18, ContentMarginRight = 18, ContentMarginTop = 12, ContentMarginBottom = 12,
    };

    /// <summary>Fired when the last line is dismissed — the server resumes then.</summary>
    public event Action<int>? Finished;

    /// <summary>Token followed by the chosen option's index.</summary>
    public event Action<int, int>? Chose;

    public bool Open => Visible;

    public override void _Ready()
    {
        Visible = false;
        AddThemeStyleboxOverride("panel", PanelStyle());

        SetAnchorsPreset(LayoutPreset.BottomWide);
        OffsetTop = -190; OffsetLeft = 24; OffsetRight = -24; OffsetBottom = -16;

        var vbox = new VBoxContainer();
        _speaker = new Label { Modulate = new Color(0.7f, 0.85f, 1f) };
        _line = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsVertical = SizeFlags.ExpandFill };
        // No focus, so the keyboard cannot press this button through focus.
        _next = new Button { SizeFlagsHorizontal = SizeFlags.ShrinkEnd, CustomMinimumSize = new Vector2(160, 48), FocusMode = FocusModeEnum.None };
        _next.Pressed += TryAdvance;
        _choiceRow = new HFlowContainer
        {
            Visible = false,
            Alignment = FlowContainer.AlignmentMode.End,
        };
        _choiceRow.AddThemeConstantOverride("h_separation", 12);
        _choiceRow.AddThemeConstantOverride("v_separation", 8);
        vbox.AddChild(_speaker); vbox.AddChild(_line);
        vbox.AddChild(_next);
        vbox.AddChild(_choiceRow);
        AddChild(vbox);

        // Tap/click anywhere on the panel to advance.
        GuiInput += e =>
        {
            // A touchscreen tap may arrive as a touch event rather than a
            // mouse event — both need to advance.
            bool press = (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                      || (e is InputEventScreenTouch t && t.Pressed);
            if (press) TryAdvance();
        };
    }

    /// <summary>Queue the lines. Lines with a token make the last one the answer
    /// to that request; empty is a plain, server-driven cutscene beat.</summary>
    public void Show(DialogueMsg msg)
    {
        // A new dialogue arriving while the old box is still up with a pending
        // token replaces it. Settle the old one first, or Finished never fires
        // for it and the server would wait on it for good.
        if (Visible && _token != 0)
            Finished?.Invoke(_token);

        _lines.Clear();
        foreach (var l in msg.Lines) _lines.Enqueue(l);
        _speaker.Text = msg.Speaker;
        _choices = msg.Choices;
        _choiceToken = _choices.Length > 0 ? msg.Token : 0;
        // With choices the token moves to _choiceToken and _token stays 0, so the answer travels
        // through Chose and Finished carries 0. The farewell path sends neither.
        _token = _choices.Length > 0 ? 0 : msg.Token;
        HideChoices();
        Visible = true;
        // With no lines, the box closes at once and Finished fires, and any choices are never
        // shown.
        Advance();
    }

    public bool Choosing => Visible && _choiceRow.Visible;

    /// <summary>Lines settled — the footer button gives way to the choices,
    /// followed by a farewell that closes without answering.</summary>
    private void ShowChoices()
    {
        _next.Visible = false;
        _choiceRow.Visible = true;
        for (int option = 0; option < _choices.Length; option++)
        {
            // Copy the loop variable, since every closure shares the for variable and would
            // otherwise see _choices.Length.
            int i = option;
            var b = new Button
            {
                Text = _choices[option],
                FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(0, 52),
            };
            b.Pressed += () => Choose(i);
            // Options for which Number yields null get no key binding.
            if (KeyHint.Number(option) is { } key)
                KeyHint.Bind(b, key);
            _choiceRow.AddChild(b);
        }
        var refuse = new Button
        {
            Text = "Au revoir",
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, 52),
        };
        refuse.Pressed += () => { Sfx.Play("ui_click"); Dismiss(); };
        KeyHint.Bind(refuse, Key.Escape);
        _choiceRow.AddChild(refuse);
    }

    private void HideChoices()
    {
        // QueueFree is deferred, so old choice buttons stay in the row until the frame ends.
        foreach (var child in _choiceRow.GetChildren())
            child.QueueFree();
        _choiceRow.Visible = false;
        _next.Visible = true;
    }

    private void Choose(int option)
    {
        if (!Choosing) return;
        Sfx.Play("ui_select");
        // Read the token first, since Dismiss zeroes it.
        int token = _choiceToken;
        Dismiss();
        Chose?.Invoke(token, option);
    }

    /// <summary>Close without the Finished handshake — the caller already answered.</summary>
    public void Dismiss()
    {
        _lines.Clear();
        _token = _choiceToken = 0;
        _choices = Array.Empty<string>();
        HideChoices();
        Visible = false;
    }

    /// <summary>The player's advance — ignored within a moment of a line
    /// appearing, so the dismissing click does not race through lines unseen.
    /// The footer button and a click or tap on the panel go through this.</summary>
    public void TryAdvance()
    {
        // While choosing, the lines are already empty, so an advance here would close the box and
        // fire Finished instead of waiting for a choice.
        if (Choosing || Time.GetTicksMsec() - _shownAtMs < GuardMs) return;
        Advance();
    }

    public void Advance()
    {
        if (_lines.Count == 0)
        {
            // Once the box is closed, a late advance must not fire Finished again.
            if (!Visible) return;
            Sfx.Play("ui_click");
            // Hide before raising Finished so a re-entrant advance hits the !Visible guard and
            // returns.
            Visible = false;
            // Zero the token before raising Finished, so a handler that calls Show from inside it
            // keeps its new token.
            int resumeToken = _token;
            _token = 0;
            Finished?.Invoke(resumeToken);
            return;
        }
        Sfx.Play("golem_line");
        _line.Text = _lines.Dequeue();
        // The guard restarts on every line, not just when the box opens.
        _shownAtMs = Time.GetTicksMsec();
        // "Allons-y" appears only on the last line while a token awaits Finished.
        _next.Text = _lines.Count > 0 ? "Suite ›" : (_token != 0 ? "Allons-y" : "Terminer");
        if (_lines.Count == 0 && _choices.Length > 0)
            ShowChoices();
    }
}
