using Godot;

namespace Brimetia.Client;

/// <summary>
/// Marks a menu button with its key. The label hints at the shortcut
/// (on touch there is no key to show).
/// </summary>
public static class KeyHint
{
    public static bool Touch { get; set; }

    public static Button Bind(Button b, Key key)
    {
        // A physical keycode matches the key's position, whatever the keyboard layout.
        b.Shortcut = new Shortcut { Events = [new InputEventKey { PhysicalKeycode = key }] };
        b.ShortcutFeedback = true;
        b.ShortcutInTooltip = false;
        // Touch is read only when binding; changing it later leaves existing labels alone.
        if (!Touch) b.Text = "[" + Label(key) + "] " + b.Text;
        return b;
    }

    /// <summary>
    /// 0..8 map to Key1..Key9; anything else gives null.
    /// </summary>
    public static Key? Number(int n) => n is >= 0 and < 9 ? (Key)((int)Key.Key1 + n) : null;
    public static string Label(Key key) => key switch
    {
        >= Key.Key0 and <= Key.Key9 => ((int)key - (int)Key.Key0).ToString(),
        Key.Space => "Espace",
        Key.Escape => "Échap",
        Key.Enter => "Entrée",
        _ => OS.GetKeycodeString(key),
    };
}
