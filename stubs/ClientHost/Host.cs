// Stand-in for the Godot engine's own part (its main loop, and no more), running the client's sources on the
// stand-in API in stubs/Godot: the tree with a 1280x720 window and Main in it, about 60 frames a second
// until Quit, and the terminal as keyboard, mouse and screen. Arguments after "--" (all of them when there
// is no "--") are the user arguments.
// Each line on standard input is one of:
//   a Key name (I, M, Escape, Enter, Tab, Key1, …)  pressed now, released after the next frame
//   >text                                           typed into the focused text field
//   click LABEL                                     presses the visible button with that text (else the first
//                                                   whose text holds it), or focuses the text field whose
//                                                   text or placeholder starts with it, else presses the
//                                                   button whose tooltip holds it (an icon without text)
//   (empty)                                         prints the screen: the visible controls' texts in tree
//                                                   order, indented by depth; [button], |text field|
// The screen is printed once more when the tree quits.
//
// In-process use (tests), all from one thread, one tree at a time:
//   Host.Start(params string[] userArgs)   a new tree with Main in it (the previous one is stopped first)
//   Host.Feed(string line)                 one line as above; returns what the terminal would print
//   Host.Step(int frames = 1)              frames of 1/60 s each (to hold a key, Feed it before each Step)
//   Host.Push(InputEvent e)                any input event (mouse, touch), through _Input, then _UnhandledInput
//   Host.RunUntil(Func<bool> done, double seconds)  frames in real time until done; false if time ran out
//   Host.Screen()                          the screen as printed
//   Host.Root, Host.Quitting, Host.Errors  the window node; Quit was called; exceptions out of client code
//   Host.Stop()                            every node leaves the tree (Main._ExitTree runs)
// Start installs the tree's SynchronizationContext on the calling thread, so awaits in the client resume
// during Step. GODOT_STANDIN_USER_DIR moves user:// (settings.cfg), GODOT_STANDIN_RES_DIR res://, and
// GODOT_STANDIN_OS_NAME what OS.GetName answers.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Godot;

namespace Brimetia.ClientHost;

public static class Host
{
    const double Frame = 1.0 / 60;
    static readonly Vector2 Window = new(1280, 720);
    static SceneTree _tree = null!;
    static readonly List<Key> Held = new();

    public static Node Root => _tree.Root;
    public static bool Quitting => _tree.Quitting;
    public static IReadOnlyList<string> Errors => _tree.Errors;

    public static int Main(string[] args)
    {
        var split = Array.IndexOf(args, "--");
        Start(split < 0 ? args : args[(split + 1)..]);
        var lines = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            while (Console.ReadLine() is { } line) lines.Enqueue(line);
        }) { IsBackground = true }.Start();
        // A line from the terminal between frames, until Quit.
        RunUntil(() =>
        {
            if (lines.TryDequeue(out var line)) Console.Write(Feed(line));
            return _tree.Quitting;
        }, double.PositiveInfinity);
        Console.Write(Screen());
        var code = _tree.ExitCode;
        Stop();
        return code;
    }

    public static void Start(params string[] userArgs)
    {
        if (_tree != null) Stop();
        StandIn.UserArgs = userArgs;
        StandIn.ClientDir = ClientDir();
        // A new tree starts with no key down, even if the last one stopped between a press and its release.
        foreach (var key in Held) Input.Track(KeyEvent(key, false));
        Held.Clear();
        _tree = new SceneTree(Window);
        _tree.Root.AddChild(new Client.Main());
    }

    public static void Stop()
    {
        foreach (var node in _tree.Root.Children.AsEnumerable().Reverse().ToArray()) node.Free();
    }

    public static void Step(int frames = 1)
    {
        for (var i = 0; i < frames; i++) Step(Frame);
    }

    public static bool RunUntil(Func<bool> done, double seconds)
    {
        var clock = Stopwatch.StartNew();
        var last = 0.0;
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(TimeSpan.FromSeconds(Frame));
            var now = clock.Elapsed.TotalSeconds;
            Step(now - last);
            last = now;
        }
        return true;
    }

    /// <summary>A frame, then the keys pressed by the lines before it are released.</summary>
    static void Step(double delta)
    {
        _tree.Step(delta);
        foreach (var key in Held) _tree.PushInput(KeyEvent(key, false));
        Held.Clear();
    }

    public static string Feed(string line)
    {
        if (line.Length == 0) return Screen();
        if (line[0] == '>')
        {
            if (_tree.Root.Focus is not LineEdit field) return "(no text field has the focus)\n";
            field.Type(line[1..]);
            return "";
        }
        if (line.StartsWith("click ")) return Click(line[6..].Trim());
        if (!Enum.TryParse<Key>(line.Trim(), true, out var key) || !Enum.IsDefined(key))
            return $"(no key or command '{line}')\n";
        _tree.PushInput(KeyEvent(key, true));
        Held.Add(key);
        return "";
    }

    public static void Push(InputEvent e) => _tree.PushInput(e);

    static InputEventKey KeyEvent(Key key, bool pressed) =>
        new() { Keycode = key, PhysicalKeycode = key, KeyLabel = key, Pressed = pressed };

    static string Click(string label)
    {
        var shown = _tree.Root.All().OfType<Control>().Where(c => c.IsInsideTree() && c.IsVisibleInTree()).ToList();
        if (Pick(shown.OfType<BaseButton>(), b => [ButtonText(b)], label) is { } button)
        {
            if (button.Disabled) return $"([{ButtonText(button)}] is disabled)\n";
            button.GrabFocus();
            button.Click();
            return "";
        }
        if (Pick(shown.OfType<LineEdit>(), f => [f.Text, f.PlaceholderText], label) is { } field)
        {
            field.GrabFocus();
            return "";
        }
        // An icon without text (an item cell) is named by its tooltip.
        if (Pick(shown.OfType<BaseButton>(), b => [b.TooltipText], label) is { Disabled: false } icon)
        {
            icon.Click();
            return "";
        }
        return $"(no visible button or text field '{label}')\n";
    }

    /// <summary>The first whose text is the label, else the first whose text holds it (or, for a field, starts with it).</summary>
    static T? Pick<T>(IEnumerable<T> controls, Func<T, string[]> texts, string label) where T : Control
    {
        var list = controls.ToList();
        return list.FirstOrDefault(c => texts(c).Contains(label))
               ?? list.FirstOrDefault(c => texts(c).Any(t => t.Length > 0 && (c is LineEdit
                   ? t.StartsWith(label, StringComparison.OrdinalIgnoreCase)
                   : t.Contains(label, StringComparison.OrdinalIgnoreCase))));
    }

    static string ButtonText(BaseButton button) => button switch
    {
        Button b => b.Text,
        LinkButton l => l.Text,
        _ => "",
    };

    public static string Screen()
    {
        var text = new StringBuilder("----- screen -----\n");
        void Walk(Node node, int depth)
        {
            if (node is CanvasItem { Visible: false }) return;
            var shown = node switch
            {
                Label l => l.Text,
                BaseButton b => $"[{ButtonText(b)}]" + (b.Disabled ? " (disabled)" : "") + (b.ButtonPressed ? " (on)" : ""),
                LineEdit f => "|" + (f.Text.Length == 0 ? "(" + f.PlaceholderText + ")" : f.Secret ? new string('*', f.Text.Length) : f.Text)
                              + (f.HasFocus() ? "_|" : "|"),
                _ => "",
            };
            var indent = new string(' ', Math.Max(0, 2 * depth));
            if (shown.Length > 0) text.Append(indent).Append(shown.Replace("\n", "\n" + indent)).Append('\n');
            foreach (var child in node.Children) Walk(child, depth + 1);
        }
        Walk(_tree.Root, -1);
        return text.ToString();
    }

    /// <summary>res:// is the 002_BrimetiaClient folder found above the executable, else the working folder.</summary>
    static string ClientDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "002_BrimetiaClient")))
                return Path.Combine(dir.FullName, "002_BrimetiaClient");
        return Directory.GetCurrentDirectory();
    }
}
