// Stand-in for the Godot engine API (GD, OS, files and settings, time, audio buses, random numbers), written from the client's calls; not Godot's code.
#nullable disable
using System.Globalization;
using System.Text;

namespace Godot;

/// <summary>
/// The stand-in's own settings. res:// is the client's folder (GODOT_STANDIN_RES_DIR, else the one the host
/// found); user:// a per-user folder (GODOT_STANDIN_USER_DIR, else Godot's app_userdata/Brimetia);
/// OS.GetName the running system unless GODOT_STANDIN_OS_NAME names another; application/config/version
/// unset unless GODOT_STANDIN_VERSION gives it (a released build, "0.7"). They are read on each use.
/// </summary>
internal static class StandIn
{
    internal static string ClientDir = Directory.GetCurrentDirectory();
    internal static string[] UserArgs = [];

    internal static string ResDir => Env("GODOT_STANDIN_RES_DIR") ?? ClientDir;

    internal static string UserDir => Env("GODOT_STANDIN_USER_DIR") ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", "Brimetia");

    internal static string OsName => Env("GODOT_STANDIN_OS_NAME")
        ?? (OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux");

    internal static string Version => Env("GODOT_STANDIN_VERSION");

    static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;

    /// <summary>res:// and user:// paths as files; the user folder is made on first use.</summary>
    internal static string Globalize(string path)
    {
        if (path.StartsWith("res://")) return Path.Combine(ResDir, path[6..]);
        if (!path.StartsWith("user://")) return path;
        Directory.CreateDirectory(UserDir);
        return Path.Combine(UserDir, path[7..]);
    }
}

public static class GD
{
    static readonly Dictionary<string, Resource> Loaded = new();

    /// <summary>A PNG as a texture of its size, any other file as a sound; null with an error when missing.</summary>
    public static T Load<T>(string path) where T : class
    {
        if (!Loaded.TryGetValue(path, out var resource))
        {
            var file = StandIn.Globalize(path);
            resource = !File.Exists(file) ? null
                : file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? Texture2D.FromPng(file)
                : new AudioStream();
            if (resource == null) Console.Error.WriteLine($"ERROR: Cannot load resource '{path}'.");
            else Loaded[path] = resource;
        }
        return resource as T;
    }

    public static int RandRange(int from, int to) => Random.Shared.Next(from, to + 1);

    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
}

public static class ResourceLoader
{
    public static bool Exists(string path, string typeHint = "") => File.Exists(StandIn.Globalize(path));
}

public static class OS
{
    public static string[] GetCmdlineUserArgs() => (string[])StandIn.UserArgs.Clone();

    public static string GetName() => StandIn.OsName;

    public static bool HasFeature(string tagName) => string.Equals(tagName, StandIn.OsName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Nothing to open it with: the address is printed.</summary>
    public static Error ShellOpen(string uri)
    {
        Console.WriteLine("OS.ShellOpen: " + uri);
        return Error.Ok;
    }

    public static string GetKeycodeString(Key code) =>
        code is > Key.Space and <= Key.Z ? ((char)code).ToString() : code.ToString();
}

public static class Time
{
    /// <summary>The tree's clock: the frames' seconds so far.</summary>
    public static ulong GetTicksMsec() => (ulong)(SceneTree.Clock * 1000);
}

public static class ProjectSettings
{
    /// <summary>There is no project.godot: every setting has its default, but a version given to the stand-in.</summary>
    public static Variant GetSetting(string name, Variant defaultValue = default)
        => name == "application/config/version" && StandIn.Version is { } version ? version : defaultValue;
}

public static class DisplayServer
{
    public static bool IsTouchscreenAvailable() => false;
}

/// <summary>The bus names only; nothing plays.</summary>
public static class AudioServer
{
    static readonly List<string> Buses = ["Master"];

    public static int BusCount => Buses.Count;

    public static int GetBusIndex(StringName busName) => Buses.IndexOf(busName.ToString());
    public static void AddBus(int atPosition = -1) => Buses.Insert(atPosition < 0 ? Buses.Count : atPosition, "");
    public static void SetBusName(int busIdx, string name) => Buses[busIdx] = name;
    public static void SetBusSend(int busIdx, StringName send) { }
    public static void SetBusMute(int busIdx, bool enable) { }
    public static void SetBusVolumeDb(int busIdx, float volumeDb) { }
}

public class RandomNumberGenerator : RefCounted
{
    Random _random = new();

    public ulong Seed { set => _random = new Random((int)(value ^ value >> 32)); }

    public void Randomize() => _random = new Random();
    public float RandfRange(float from, float to) => from + (float)_random.NextDouble() * (to - from);
    public int RandiRange(int from, int to) => _random.Next(from, to + 1);
}

/// <summary>
/// Godot's .cfg text: "[section]" lines, then "key=value" lines; values are "quoted strings", true/false,
/// integers or floats (a float is written with a decimal point). ';' and '#' start comment lines.
/// </summary>
public class ConfigFile : RefCounted
{
    readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

    public Variant GetValue(string section, string key, Variant @default = default) =>
        _sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value) ? value : @default;

    public void SetValue(string section, string key, Variant value) => Section(section)[key] = value;

    Dictionary<string, Variant> Section(string name) =>
        _sections.TryGetValue(name, out var keys) ? keys : _sections[name] = new Dictionary<string, Variant>();

    /// <summary>Replaces what the file held before.</summary>
    public Error Load(string path)
    {
        _sections.Clear();
        var file = StandIn.Globalize(path);
        if (!File.Exists(file)) return Error.FileNotFound;
        var section = "";
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is ';' or '#') continue;
            if (line[0] == '[' && line[^1] == ']')
            {
                Section(section = line[1..^1]);
                continue;
            }
            var eq = line.IndexOf('=');
            if (eq < 0) return Error.ParseError;
            Section(section)[line[..eq].Trim()] = Parse(line[(eq + 1)..].Trim());
        }
        return Error.Ok;
    }

    public Error Save(string path)
    {
        var text = new StringBuilder();
        foreach (var (name, keys) in _sections)
        {
            if (text.Length > 0) text.Append('\n');
            text.Append('[').Append(name).Append("]\n\n");
            foreach (var (key, value) in keys) text.Append(key).Append('=').Append(Write(value)).Append('\n');
        }
        File.WriteAllText(StandIn.Globalize(path), text.ToString());
        return Error.Ok;
    }

    static Variant Parse(string text)
    {
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
        {
            var s = new StringBuilder();
            for (var i = 1; i < text.Length - 1; i++)
                s.Append(text[i] != '\\' || i + 2 >= text.Length ? text[i] : text[++i] switch
                {
                    'n' => '\n',
                    't' => '\t',
                    'r' => '\r',
                    var c => c,
                });
            return s.ToString();
        }
        if (text is "true" or "false") return new Variant(Variant.Type.Bool, text == "true");
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
            return new Variant(Variant.Type.Int, l);
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            return new Variant(Variant.Type.Float, d);
        return text;
    }

    static string Write(Variant value) => value.Value switch
    {
        double d when d % 1 == 0 && Math.Abs(d) < 1e15 => d.ToString("0.0", CultureInfo.InvariantCulture),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        string or StringName => "\"" + value.AsString().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
        _ => value.AsString(),
    };
}
