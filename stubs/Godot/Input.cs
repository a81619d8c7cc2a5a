// Stand-in for the Godot engine API (input events, keys, input state), written from the client's calls; not Godot's code.
#nullable disable

namespace Godot;

/// <summary>Godot's key codes: printable keys are their character, the others above 1 &lt;&lt; 22.</summary>
public enum Key
{
    None = 0,
    Escape = 4194305,
    Tab = 4194306,
    Backspace = 4194308,
    Enter = 4194309,
    KpEnter = 4194310,
    Left = 4194319,
    Up = 4194320,
    Right = 4194321,
    Down = 4194322,
    Space = 32,
    Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
}

public enum MouseButton
{
    Left = 1,
    WheelUp = 4,
    WheelDown = 5,
}

[Flags]
public enum MouseButtonMask
{
    Left = 1,
}

public class InputEvent : Resource
{
    public int Device { get; set; }
}

public class InputEventFromWindow : InputEvent { }

public class InputEventWithModifiers : InputEventFromWindow
{
    public bool CtrlPressed { get; set; }
    public bool MetaPressed { get; set; }
}

public class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public Key KeyLabel { get; set; }
}

public class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
    public MouseButtonMask ButtonMask { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public bool Pressed { get; set; }
    public MouseButton ButtonIndex { get; set; }
    public bool DoubleClick { get; set; }
}

public class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

public class InputEventScreenTouch : InputEventFromWindow
{
    public int Index { get; set; }
    public bool Pressed { get; set; }
    public Vector2 Position { get; set; }
}

public class InputEventScreenDrag : InputEventFromWindow
{
    public int Index { get; set; }
    public Vector2 Position { get; set; }
}

public class InputEventGesture : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
}

public class InputEventMagnifyGesture : InputEventGesture
{
    public float Factor { get; set; } = 1;
}

public class InputEventPanGesture : InputEventGesture
{
    public Vector2 Delta { get; set; }
}

/// <summary>The keys held, from the key events pushed into the tree.</summary>
public static class Input
{
    static readonly HashSet<Key> Held = new();

    internal static void Track(InputEvent e)
    {
        if (e is not InputEventKey key) return;
        if (key.Pressed) Held.Add(key.PhysicalKeycode);
        else Held.Remove(key.PhysicalKeycode);
    }

    public static bool IsPhysicalKeyPressed(Key keycode) => Held.Contains(keycode);

    /// <summary>The default ui_left, ui_right, ui_up and ui_down actions are the arrow keys.</summary>
    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY,
        StringName positiveY, float deadzone = -1)
    {
        // The deadzone argument is ignored here. Godot drops a vector shorter than the deadzone,
        // and with -1 it uses the average of the four actions' own deadzones.
        var v = new Vector2(Strength(positiveX) - Strength(negativeX), Strength(positiveY) - Strength(negativeY));
        return v.Length() > 1 ? v.Normalized() : v;
    }

    /// <summary>
    /// Any action other than these four gives 0 here, and these four follow the arrow keys alone.
    /// Godot reads each action's strength from that action's InputMap events.
    /// </summary>
    static float Strength(StringName action) => action.ToString() switch
    {
        "ui_left" => Held.Contains(Key.Left) ? 1 : 0,
        "ui_right" => Held.Contains(Key.Right) ? 1 : 0,
        "ui_up" => Held.Contains(Key.Up) ? 1 : 0,
        "ui_down" => Held.Contains(Key.Down) ? 1 : 0,
        _ => 0,
    };
}
