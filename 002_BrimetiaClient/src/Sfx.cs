/*
 * Plays sound effects through one node that stores itself in a static field, so the static Play
 * and PlayAt do nothing until _Ready has run. Both ask Pick for a stream, volume and pitch, then
 * hand it to the next voice in a fixed ring of players. Pick rejects unknown names and repeats
 * inside MinGap, and loads each name's takes once on first use. Volume is kept in the settings
 * file and applied to the Sfx bus, which _Ready creates if it is missing.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Brimetia.Client;

/// <summary>Sons du jeu. Autoload. Un appel `Sfx.Play("nom")` cherche le fichier dans
/// res://assets/sfx/nom_N.ogg ; s'il n'existe pas, le son est simplement muet.
///
/// Chaque son a un nombre de prises variables (nom_1.ogg, nom_2.ogg, ...) tirées au
/// hasard pour éviter le bruit mitraillette en combat + une légère variation de hauteur.</summary>
public partial class Sfx : Node
{
    private const string Bus = "Sfx";
    private const string SettingsPath = "user://settings.cfg";
    private const int UiVoices = 8;
    private const int WorldVoices = 24;
    /// Au-delà de cette distance un son 2D est inaudible.
    private const float Hearing = 22f * WorldView.Px;

    /// <summary>
    /// Cleared only by the node it points to, so an older node leaving the tree never drops a newer
    /// one.
    /// </summary>
    private static Sfx? _instance;

    private readonly Dictionary<string, AudioStream[]> _streams = [];
    private readonly Dictionary<string, double> _lastPlayed = [];
    private readonly List<AudioStreamPlayer> _ui = [];
    private readonly List<AudioStreamPlayer2D> _world = [];
    private readonly RandomNumberGenerator _rng = new();
    private int _nextUi;
    private int _nextWorld;

    public override void _Ready()
    {
        _instance = this;
        _rng.Randomize();
        // A new bus is appended at the last index, named, and routed to Master.
        if (AudioServer.GetBusIndex(Bus) < 0)
        { AudioServer.AddBus(); var i = AudioServer.BusCount - 1; AudioServer.SetBusName(i, Bus); AudioServer.SetBusSend(i, "Master"); }
        for (var i = 0; i < UiVoices; i++)
        { var p = new AudioStreamPlayer { Bus = Bus }; AddChild(p); _ui.Add(p); }
        for (var i = 0; i < WorldVoices; i++)
        { var p = new AudioStreamPlayer2D { Bus = Bus, MaxDistance = Hearing, Attenuation = 1.5f, PanningStrength = 0.6f }; AddChild(p); _world.Add(p); }
        // If the file or key is missing, GetValue returns the default 1, so the first run plays at
        // full volume.
        var cfg = new ConfigFile(); cfg.Load(SettingsPath);
        ApplyVolume((float)cfg.GetValue("audio", "volume", 1f));
    }

    public override void _ExitTree()
    {
        if (ReferenceEquals(_instance, this)) _instance = null;
    }

    /// Volume perçu 0.0 / 0.3 / 0.6 / 1.0 (option Audio).
    public static float Volume
    {
        get
        {
            var cfg = new ConfigFile(); cfg.Load(SettingsPath);
            return (float)cfg.GetValue("audio", "volume", 1f);
        }
        set
        {
            var cfg = new ConfigFile(); cfg.Load(SettingsPath);
            cfg.SetValue("audio", "volume", value); cfg.Save(SettingsPath);
            ApplyVolume(value);
        }
    }

    /// <summary>
    /// Descending order makes the option cycle 1 → 0.6 → 0.3 → 0 → 1.
    /// </summary>
    public static readonly float[] VolumeSteps = [1f, 0.6f, 0.3f, 0f];

    public static float NextVolume(float current)
    {
        // A value not in the list gives index -1, so (−1+1) % 4 = 0 and the cycle restarts at 1;
        // from 0, index 3 wraps to 0 the same way.
        var i = Array.FindIndex(VolumeSteps, v => Mathf.IsEqualApprox(v, current));
        return VolumeSteps[(i + 1) % VolumeSteps.Length];
    }

    private static void ApplyVolume(float v)
    {
        var bus = AudioServer.GetBusIndex(Bus);
        if (bus < 0) return;
        // Zero is muted rather than converted, since LinearToDb(0) is negative infinity; the 0.001
        // floor keeps the dB value finite, about -60 dB.
        AudioServer.SetBusMute(bus, v <= 0.001f);
        AudioServer.SetBusVolumeDb(bus, Mathf.LinearToDb(Mathf.Max(v, 0.001f)));
    }

    /// Son d'interface (non spatialisé).
    public static void Play(string name, double delay = 0)
    {
        var self = _instance;
        if (self == null) return;
        // The timer keeps running while the tree is paused, then calls Play again with no delay,
        // which re-reads the instance at that moment.
        if (delay > 0) { self.GetTree().CreateTimer(delay, true, false, false).Timeout += () => Play(name); return; }
        // A null result means the name is unknown or was played too recently.
        if (self.Pick(name) is not var (stream, db, pitch)) return;
        // Round robin over 8 voices: a ninth overlapping sound restarts the oldest voice.
        var p = self._ui[self._nextUi]; self._nextUi = (self._nextUi + 1) % self._ui.Count;
        p.Stream = stream; p.VolumeDb = db; p.PitchScale = pitch; p.Play();
    }

    /// Son spatialisé (2D monde).
    public static void PlayAt(string name, Vector2 position)
    {
        var self = _instance;
        if (self == null) return;
        if (self.Pick(name) is not var (stream, db, pitch)) return;
        var p = self._world[self._nextWorld]; self._nextWorld = (self._nextWorld + 1) % self._world.Count;
        p.GlobalPosition = position; p.Stream = stream; p.VolumeDb = db; p.PitchScale = pitch; p.Play();
    }

    private (AudioStream, float, float)? Pick(string name)
    {
        if (!Defs.TryGetValue(name, out var d)) { GD.PushWarning("Son inconnu : " + name); return null; }
        var now = Time.GetTicksMsec() / 1000.0;
        // The time is recorded only when a sound passes, so skipped calls do not extend the
        // window. With MinGap 0.05: 1.00 s plays, 1.03 s is skipped, and 1.06 s plays.
        if (_lastPlayed.TryGetValue(name, out var last) && now - last < d.MinGap) return null;
        _lastPlayed[name] = now;
        if (!_streams.TryGetValue(name, out var takes))
        {
            takes = new AudioStream[d.Takes];
            // Files lets one name reuse another's takes, so heal loads incarnate_1.ogg.
            for (var i = 0; i < d.Takes; i++) takes[i] = GD.Load<AudioStream>($"res://assets/sfx/{d.Files ?? name}_{i + 1}.ogg");
            _streams[name] = takes;
        }
        // The take index is drawn inclusively from 0 to Takes−1. Pitch is Pitch·(1+u), with u
        // uniform in ±Jitter; for shot_auto that is 0.75·(1±0.08), from 0.69 to 0.81.
        return (takes[_rng.RandiRange(0, takes.Length - 1)], d.Db, d.Pitch * (1f + _rng.RandfRange(-d.Jitter, d.Jitter)));
    }

    private sealed record Def(int Takes, float Db = 0f, float Pitch = 1f, float Jitter = 0.06f, float MinGap = 0.03f, string? Files = null);

    /// Files : préfixe des fichiers partagé avec un autre son (par défaut, le nom du son).
    private static readonly Dictionary<string, Def> Defs = new()
    {
        ["shot_auto"] = new(5, -14f, 0.75f, 0.08f, 0.05f),
        ["shot_power"] = new(3, -6f, 1.1f),
        ["shot_chaos"] = new(3, -12f, 0.6f, 0.08f, 0.08f),
        ["hit_auto"] = new(5, -8f, 1f, 0.1f, 0.04f),
        ["hit_power"] = new(5, -3f),
        ["hit_chaos"] = new(5, -6f, 0.9f),
        ["hurt"] = new(3, -6f, 1f, 0.08f, 0.2f),
        ["heal"] = new(1, -6f, 1.35f, 0.05f, 0.3f, "incarnate"),
        ["guard"] = new(1, -6f, 0.75f, 0.05f, 0.3f, "mount"),
        ["monster_die"] = new(3, -4f, 0.8f),
        ["boss_die"] = new(2, 0f, 0.9f, 0.03f, 0.5f),
        ["own_die"] = new(1, -2f, 0.7f, 0f, 1f),
        ["spawn"] = new(4, -12f, 0.7f, 0.1f, 0.08f),
        ["step_hunt"] = new(10, -18f, 1f, 0.08f, 0.1f),
        ["step_city"] = new(5, -16f, 1f, 0.08f, 0.1f),
        ["stairs"] = new(1, -8f, 0.9f, 0.05f, 0.5f),
        ["portal"] = new(2, -4f, 0.8f, 0.05f, 0.5f),
        ["incarnate"] = new(1, -6f, 1f),
        ["golem_line"] = new(2, -10f, 0.8f, 0.05f, 0.1f),
        ["altar_open"] = new(1, -8f),
        ["altar_close"] = new(1, -8f),
        ["chest_latch"] = new(1, -4f),
        ["chest_creak"] = new(2, -8f),
        ["chest_close"] = new(2, -8f, 1.25f),
        ["item_move"] = new(4, -6f),
        ["item_take_all"] = new(2, -4f),
        ["item_destroy"] = new(3, -8f),
        ["mount"] = new(1, -6f),
        ["ui_click"] = new(3, -10f),
        ["ui_select"] = new(3, -10f),
        ["ui_error"] = new(2, -8f, 1f, 0.03f, 0.2f),
    };
}
