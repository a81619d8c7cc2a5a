// Stand-in for the Godot engine API (Control and its widgets), written from the client's calls; not Godot's code.
// Controls keep what is set on them; there is no layout beyond anchors and offsets, and no theme.
#nullable disable

namespace Godot;

public enum HorizontalAlignment
{
    Left = 0,
    Center = 1,
    Right = 2,
}

public enum VerticalAlignment
{
    Top = 0,
    Center = 1,
    Bottom = 2,
}

public class TextServer : GodotObject
{
    public enum AutowrapMode
    {
        WordSmart = 3,
    }

    public enum OverrunBehavior
    {
        TrimEllipsis = 3,
    }
}

public class Control : CanvasItem
{
    public enum FocusModeEnum
    {
        None = 0,
        All = 2,
    }

    public enum GrowDirection
    {
        Begin = 0,
        End = 1,
    }

    public enum LayoutPreset
    {
        TopRight = 1,
        BottomLeft = 2,
        BottomRight = 3,
        CenterTop = 5,
        BottomWide = 12,
        FullRect = 15,
    }

    public enum MouseFilterEnum
    {
        Stop = 0,
        Pass = 1,
        Ignore = 2,
    }

    [Flags]
    public enum SizeFlags
    {
        Fill = 1,
        ExpandFill = 3,
        ShrinkCenter = 4,
        ShrinkEnd = 8,
    }

    public delegate void GuiInputEventHandler(InputEvent @event);

    public event GuiInputEventHandler GuiInput;
    public event Action Resized;
    public event Action FocusExited;

    public float AnchorLeft { get; set; }
    public float AnchorTop { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorBottom { get; set; }
    public float OffsetLeft { get; set; }
    public float OffsetTop { get; set; }
    public float OffsetRight { get; set; }
    public float OffsetBottom { get; set; }
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public Vector2 CustomMinimumSize { get; set; }
    public MouseFilterEnum MouseFilter { get; set; }
    public FocusModeEnum FocusMode { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public float SizeFlagsStretchRatio { get; set; } = 1;
    public string TooltipText { get; set; } = "";
    public Theme Theme { get; set; }
    public StringName ThemeTypeVariation { get; set; } = "";
    public bool ClipContents { get; set; }

    /// <summary>The parent's rectangle (the window's for a control not under a control) through anchors and offsets.</summary>
    public Vector2 Position
    {
        get => new(AnchorLeft * Outer.X + OffsetLeft, AnchorTop * Outer.Y + OffsetTop);
        set
        {
            var by = value - Position;
            OffsetLeft += by.X;
            OffsetRight += by.X;
            OffsetTop += by.Y;
            OffsetBottom += by.Y;
        }
    }

    /// <summary>At least the minimum size.</summary>
    public Vector2 Size
    {
        get
        {
            var min = GetMinimumSize();
            return new Vector2(Math.Max(Span.X, min.X), Math.Max(Span.Y, min.Y));
        }
        set
        {
            var old = Size;
            OffsetRight += value.X - Span.X;
            OffsetBottom += value.Y - Span.Y;
            if (Size.X != old.X || Size.Y != old.Y) SceneTree.Safe(() => Resized?.Invoke());
        }
    }

    Vector2 Outer => Parent is Control parent ? parent.Size : SceneTree.Current.Root.Size;

    Vector2 Span => new((AnchorRight - AnchorLeft) * Outer.X + OffsetRight - OffsetLeft,
        (AnchorBottom - AnchorTop) * Outer.Y + OffsetBottom - OffsetTop);

    public Vector2 GetMinimumSize()
    {
        var content = ContentSize();
        return new Vector2(Math.Max(CustomMinimumSize.X, content.X), Math.Max(CustomMinimumSize.Y, content.Y));
    }

    /// <summary>What the control's own text needs, in the fallback font's fixed metrics.</summary>
    internal virtual Vector2 ContentSize() => Vector2.Zero;

    /// <summary>
    /// This sets only the anchors, whatever keepOffsets says, and leaves the offsets untouched.
    /// Godot, when keepOffsets is false, recomputes the offsets so that the control's rectangle
    /// stays where it was.
    /// </summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        (AnchorLeft, AnchorTop, AnchorRight, AnchorBottom) = preset switch
        {
            LayoutPreset.TopRight => (1f, 0f, 1f, 0f),
            LayoutPreset.BottomLeft => (0f, 1f, 0f, 1f),
            LayoutPreset.BottomRight => (1f, 1f, 1f, 1f),
            LayoutPreset.CenterTop => (0.5f, 0f, 0.5f, 0f),
            LayoutPreset.BottomWide => (0f, 1f, 1f, 1f),
            LayoutPreset.FullRect => (0f, 0f, 1f, 1f),
            _ => (0f, 0f, 0f, 0f),
        };
    }

    // Theme overrides are kept by no one: there is no renderer.
    public void AddThemeConstantOverride(StringName name, int constant) { }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { }
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { }
    public void AddThemeColorOverride(StringName name, Color color) { }

    // Drag and drop needs a pointer over laid-out controls, which the stand-in does not have.
    public void SetDragForwarding(Callable dragFunc, Callable canDropFunc, Callable dropFunc) { }
    public void SetDragPreview(Control control) { }

    public void AcceptEvent()
    {
        if (Tree != null) Tree.Root.Handled = true;
    }

    public bool HasFocus() => Tree != null && Tree.Root.Focus == this;

    public void GrabFocus()
    {
        if (TakesFocus()) Tree.Root.SetFocus(this);
    }

    public void ReleaseFocus()
    {
        if (HasFocus()) Tree.Root.SetFocus(null);
    }

    internal bool TakesFocus() => Tree != null && FocusMode != FocusModeEnum.None && IsVisibleInTree();

    internal void LostFocus() => FocusExited?.Invoke();

    public virtual void _GuiInput(InputEvent @event) { }

    /// <summary>An event for this control: the GuiInput event, _GuiInput, then the widget's own handling.</summary>
    internal void Gui(InputEvent e)
    {
        SceneTree.Safe(() => GuiInput?.Invoke(e));
        if (!Tree.Root.Handled) SceneTree.Safe(() => _GuiInput(e));
        if (!Tree.Root.Handled && e is InputEventKey { Pressed: true } key && OwnKey(key)) AcceptEvent();
    }

    internal virtual bool OwnKey(InputEventKey key) => false;
}

/// <summary>
/// A Label's MouseFilter starts at Stop here, inherited from Control. In Godot a Label defaults to
/// Ignore.
/// </summary>
public class Label : Control
{
    public string Text { get; set; } = "";
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public bool ClipText { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }

    internal override Vector2 ContentSize() => ThemeDB.FallbackFont.GetStringSize(Text);
}

public class ButtonGroup : Resource
{
    internal readonly List<BaseButton> Buttons = new();
}

public class Shortcut : Resource
{
    public Collections.Array Events { get; set; } = new();
}

public class BaseButton : Control
{
    public class SignalName
    {
        public static readonly StringName Pressed = "pressed";
    }

    ButtonGroup _group;
    bool _pressed;

    public event Action Pressed;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    public bool ShortcutFeedback { get; set; }
    public bool ShortcutInTooltip { get; set; }
    public Shortcut Shortcut { get; set; }

    public ButtonGroup ButtonGroup
    {
        get => _group;
        set
        {
            _group?.Buttons.Remove(this);
            _group = value;
            _group?.Buttons.Add(this);
        }
    }

    public bool ButtonPressed
    {
        get => _pressed;
        set => SetPressedNoSignal(value);
    }

    public BaseButton() { FocusMode = FocusModeEnum.All; }

    /// <summary>Pressing one button of a group releases the others.</summary>
    public void SetPressedNoSignal(bool pressed)
    {
        _pressed = pressed;
        if (pressed && _group != null)
            foreach (var other in _group.Buttons)
                if (other != this) other._pressed = false;
    }

    /// <summary>A click: nothing when disabled; a pressed button of a group stays pressed.</summary>
    internal void Click()
    {
        if (Disabled) return;
        if (ToggleMode)
        {
            if (_pressed && _group != null) return;
            SetPressedNoSignal(!_pressed);
        }
        SceneTree.Safe(() => Pressed?.Invoke());
    }

    internal override bool Raise(string signal, Variant[] args)
    {
        if (signal != "pressed") return base.Raise(signal, args);
        SceneTree.Safe(() => Pressed?.Invoke());
        return true;
    }

    internal bool TryShortcut(InputEventKey key)
    {
        // Only the physical keycode is compared, so Ctrl+S fires a shortcut made for S. Godot's
        // shortcut matching also compares the modifier keys.
        if (Disabled || Shortcut == null || !IsVisibleInTree()
            || !Shortcut.Events.Any(e => e.Value is InputEventKey k && k.PhysicalKeycode == key.PhysicalKeycode))
            return false;
        Click();
        return true;
    }

    /// <summary>Enter or Space on the focused button presses it.</summary>
    internal override bool OwnKey(InputEventKey key)
    {
        if (key.PhysicalKeycode is not (Key.Enter or Key.KpEnter or Key.Space)) return false;
        Click();
        return true;
    }
}

public class Button : BaseButton
{
    public new class SignalName : BaseButton.SignalName { }

    public string Text { get; set; } = "";
    public bool ClipText { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }

    /// <summary>
    /// The padding is a fixed 16 by 8. Godot takes it from the button's theme stylebox and
    /// constants.
    /// </summary>
    internal override Vector2 ContentSize() => ThemeDB.FallbackFont.GetStringSize(Text) + new Vector2(16, 8);
}

public class LinkButton : BaseButton
{
    public enum UnderlineMode
    {
        OnHover = 1,
    }

    public string Text { get; set; } = "";
    public UnderlineMode Underline { get; set; }

    internal override Vector2 ContentSize() => ThemeDB.FallbackFont.GetStringSize(Text);
}

public class LineEdit : Control
{
    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);

    public event TextChangedEventHandler TextChanged;
    public event TextSubmittedEventHandler TextSubmitted;

    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public bool Secret { get; set; }
    public int MaxLength { get; set; }

    public LineEdit() { FocusMode = FocusModeEnum.All; }

    /// <summary>Typing at the end of the text, up to MaxLength; TextChanged follows.</summary>
    internal void Type(string text)
    {
        var typed = Text + text;
        if (MaxLength > 0 && typed.Length > MaxLength) typed = typed[..MaxLength];
        if (typed == Text) return;
        Text = typed;
        SceneTree.Safe(() => TextChanged?.Invoke(Text));
    }

    /// <summary>Enter submits, Backspace erases, a printable key types; Escape and Tab go on.</summary>
    internal override bool OwnKey(InputEventKey key)
    {
        switch (key.PhysicalKeycode)
        {
            case Key.Escape or Key.Tab:
                return false;
            case Key.Enter or Key.KpEnter:
                SceneTree.Safe(() => TextSubmitted?.Invoke(Text));
                break;
            case Key.Backspace when Text.Length > 0:
                Text = Text[..^1];
                SceneTree.Safe(() => TextChanged?.Invoke(Text));
                break;
            // The character comes from the physical keycode, lowercased, so only keys from Space
            // to Z type anything and Shift or the keyboard layout change nothing. Godot types the
            // event's Unicode character.
            case >= Key.Space and <= Key.Z:
                Type(((char)key.PhysicalKeycode).ToString().ToLowerInvariant());
                break;
        }
        return true;
    }
}

public class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    double _value, _min, _max = 100;

    public event ValueChangedEventHandler ValueChanged;

    /// <summary>Kept between MinValue and MaxValue; ValueChanged when it moves.</summary>
    public double Value
    {
        get => _value;
        set
        {
            // The value is only clamped. Godot's Range also snaps it to Step (0.01 by default),
            // which this stub does not have.
            var v = Math.Max(_min, Math.Min(_max, value));
            if (v == _value) return;
            _value = v;
            SceneTree.Safe(() => ValueChanged?.Invoke(v));
        }
    }

    public double MinValue
    {
        get => _min;
        // Clamping here moves the value without raising ValueChanged. In Godot, setting min_value
        // or max_value goes through set_value, which emits value_changed when the value moves.
        set { _min = value; _value = Math.Max(_min, Math.Min(_max, _value)); }
    }

    public double MaxValue
    {
        get => _max;
        set { _max = value; _value = Math.Max(_min, Math.Min(_max, _value)); }
    }
}

public class ProgressBar : Range
{
    public bool ShowPercentage { get; set; } = true;
}

public class SpinBox : Range
{
    public bool Editable { get; set; } = true;
}

public class TextureRect : Control
{
    public enum ExpandModeEnum
    {
        IgnoreSize = 1,
    }

    public enum StretchModeEnum
    {
        KeepCentered = 3,
        KeepAspectCentered = 5,
    }

    public Texture2D Texture { get; set; }
    public StretchModeEnum StretchMode { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
}

public class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public class Panel : Control { }

public class Container : Control { }

public class BoxContainer : Container
{
    public enum AlignmentMode
    {
        Begin = 0,
        Center = 1,
        End = 2,
    }

    public AlignmentMode Alignment { get; set; }
}

public class VBoxContainer : BoxContainer { }

public class HBoxContainer : BoxContainer { }

public class CenterContainer : Container { }

public class PanelContainer : Container { }

public class ScrollContainer : Container
{
    public enum ScrollMode
    {
        Disabled = 0,
        Auto = 1,
    }

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
}

public class GridContainer : Container
{
    public int Columns { get; set; } = 1;
}

public class FlowContainer : Container
{
    public enum AlignmentMode
    {
        End = 2,
    }

    public AlignmentMode Alignment { get; set; }
}

public class HFlowContainer : FlowContainer { }

public class Separator : Control { }

public class HSeparator : Separator { }
