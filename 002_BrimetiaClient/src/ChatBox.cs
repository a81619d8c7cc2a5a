using System;
using System.Collections.Generic;
using Godot;

namespace Brimetia.Client;

/// <summary>Chat local type ESO : lignes en bas à gauche au-dessus du HUD (pas en
/// superposition des icônes), chaque entrée ombrée et qui s'efface après un moment.
/// Entrée : Entrée, message affiché comme bulle au-dessus du joueur pour ses
/// proches ; MAJUSCULES = cri, plus fort mais plus loin.</summary>
public partial class ChatBox : VBoxContainer
{
    private const double LineSeconds = 20.0;
    private const int MaxLines = 8;

    private VBoxContainer _history = null!;
    private LineEdit _input = null!;
    private double _clock;
    private readonly List<(Label label, double time)> _lines = new();

    public event Action<string>? Submitted;

    public bool Typing => _input.HasFocus();

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.BottomLeft);
        // Top and bottom offsets are equal, so the box starts empty and grows upward from the
        // bottom edge as lines arrive.
        GrowVertical = GrowDirection.Begin;
        OffsetLeft = 16f;
        OffsetBottom = -44f;
        OffsetRight = 576f;
        OffsetTop = -44f;

        // Historique posé au-dessus de la barre de saisie (cachée hors saisie, comme
        // sur l'ESO) et qui pousse les messages vers le haut quand il y en a.
        _history = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _history.AddThemeConstantOverride("separation", 0);
        AddChild(_history);

        _input = new LineEdit
        {
            PlaceholderText = "Parler (les joueurs proches lisent, plus loin on voit une bulle ; en MAJUSCULES on crie)",
            MaxLength = 200,
            Visible = false,
        };
        _input.CustomMinimumSize = new Vector2(0, 44f);
        _input.TextSubmitted += text =>
        {
            // A blank or whitespace-only message is not sent, but the bar still closes.
            text = text.Trim();
            if (text.Length > 0)
                Submitted?.Invoke(text);
            CloseInput();
        };
        _input.FocusExited += () => _input.Visible = false;
        AddChild(_input);
    }

    public void OpenInput()
    {
        _input.Visible = true;
        _input.Text = "";
        _input.GrabFocus();
    }

    public void CloseInput()
    {
        _input.Text = "";
        _input.ReleaseFocus();
        _input.Visible = false;
    }

    public void Add(string name, string text, bool shout, Color color)
    {
        var label = new Label
        {
            Text = shout ? $"{name} crie : {text}" : $"{name} : {text}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore,
            Modulate = color,
        };
        label.AddThemeFontSizeOverride("font_size", 17);
        label.AddThemeColorOverride("font_outline_color", Colors.Black);
        label.AddThemeConstantOverride("outline_size", 4);
        _history.AddChild(label);
        // Times are on _clock, which only advances in _Process.
        _lines.Add((label, _clock));
        // Oldest entries are first in both _lines and _history, so index 0 is the line to drop.
        while (_lines.Count > MaxLines)
        {
            _lines[0].label.QueueFree();
            _lines.RemoveAt(0);
        }
    }

    public void Clear()
    {
        foreach (var (label, _) in _lines)
            label.QueueFree();
        _lines.Clear();
    }

    public override void _Process(double delta)
    {
        _clock += delta;
        foreach (var (label, t) in _lines)
        {
            var age = _clock - t;
            // Lines stay fully opaque while typing or younger than 18 s, then fade linearly over
            // the last 2 s. For example, at age 19 s the alpha is (20 - 19) / 2 = 0.5, and from 20
            // s on it is 0. Faded labels stay in the tree until the MaxLines cap drops them.
            float a = Typing || age < 18.0 ? 1f : Mathf.Clamp((float)(LineSeconds - age) / 2f, 0f, 1f);
            // Only alpha changes, so the player color set in Add is kept.
            label.Modulate = label.Modulate with { A = a };
        }
    }

    public override void _Input(InputEvent e)
    {
        if (Typing && e is InputEventKey k && k.Pressed && !k.Echo && k.PhysicalKeycode == Key.Escape)
        {
            CloseInput();
            // Consumes Escape so it does not reach later handlers while typing.
            GetViewport().SetInputAsHandled();
        }
    }
}
