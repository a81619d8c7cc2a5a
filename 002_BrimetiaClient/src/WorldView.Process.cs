/*
 * Runs the world view's per-frame loop and turns game-client events into sounds, effects and HUD
 * state. Each frame `_Process` advances `_clock`, sends the read controls to the client, and
 * refills `_frame` with interpolated entities. It then rebuilds the map renderers when a new map
 * object arrives, moves the camera and lights, and refreshes the HUD. The event handlers stamp
 * entries in `_effects`, `_floating`, `_heals` and `_bursts` with `_clock`, and drawing such as
 * `DrawSupportFx` ages them against that same clock. `_ExitTree` detaches every handler that is
 * subscribed to the client.
 */
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;
using Godot;

namespace Brimetia.Client;

/// <summary>
/// Draws the synchronised world: the own character follows the predicted position while others follow
/// recent snapshots. Integer-pixel camera positions avoid shimmering pixels.
/// </summary>
public partial class WorldView : Node2D
{
    /// <summary>
    /// Detaches each client event handler and unbinds the puits, so events raised by `_client` no
    /// longer reach this node once it has left the tree.
    /// </summary>
    public override void _ExitTree()
    {
        _client.HitReceived -= OnHit;
        _client.HealReceived -= OnHeal;
        _client.PowerBurstReceived -= OnPowerBurst;
        _client.RewardReady -= OnRewardReady;
        _client.ProjectileSpawned -= OnProjectileSpawned;
        _client.ProjectileEnded -= OnProjectileEnded;
        _client.Died -= OnOwnDeath;
        _client.Placed -= OnPlaced;
        _client.SpeechReceived -= OnSpeech;
        _client.DialogueReceived -= OnDialogue;
        _client.PanelOpened -= OnPanel;
        _client.StageChoice -= OnStageChoice;
        _client.StageCleared -= OnStageCleared;
        _client.RecallState -= OnRecallState;
        _client.Notice -= OnNotice;
        _client.WarAlert -= OnWarAlert;
        _client.CrownMapReceived -= OnCrownMap;
        UnbindPuits();
    }

    /// <summary>
    /// Converts a simulation vector into a Godot vector multiplied by `Px`, turning world units
    /// into pixels.
    /// </summary>
    static Vector2 ToPx(System.Numerics.Vector2 v) => new Vector2(v.X, v.Y) * Px;

    void OnProjectileSpawned(GameClient.ProjectileView p)
    {
        var at = ToPx(p.Spawn.Origin);
        // Keyed by owner id, so a newer shot from the same owner overwrites the facing; the entry
        // expires 0.6 s after the current `_clock`.
        _attackFacing[p.Spawn.OwnerId] = (new Vector2(p.Spawn.Velocity.X, p.Spawn.Velocity.Y), _clock + 0.6);
        // The default branch covers every projectile kind other than the two player kinds and
        // gives them the chaos tint.
        switch (p.Spawn.Kind)
        {
            case ProjectileKind.PlayerAuto:
                _effects.Add((_etherCast!, 5, 7, 0.04f, at, _clock, new Color(1f, 0.95f, 0.7f), SpriteScale));
                break;
            case ProjectileKind.PlayerPower:
                _effects.Add((_etherCast!, 2, 8, 0.04f, at, _clock, Colors.White, SpriteScale));
                break;
            default:
                _effects.Add((_etherCast!, 2, 8, 0.05f, at, _clock, ChaosTint, SpriteScale));
                break;
        }

        string sound = p.Spawn.Kind switch {
            ProjectileKind.PlayerAuto => "shot_auto",
            ProjectileKind.PlayerPower => "shot_power",
            _ => "shot_chaos" };
        Sfx.PlayAt(sound, at);
    }

    void OnProjectileEnded(GameClient.ProjectileView p, System.Numerics.Vector2 position)
    {
        // Shots that ended within 0.08 s of their full lifetime count as expired, not as hits, so
        // they get no impact. Example: lifetime 1.0, spawned at 10.0, ended at 10.95 gives 0.95 ≥
        // 0.92, so the method returns. A null `EndTime` never skips.
        if (p.EndTime is { } end && end - p.SpawnTime >= p.Spawn.Lifetime - 0.08) return;
        var at = ToPx(position);
        switch (p.Spawn.Kind)
        {
            case ProjectileKind.PlayerAuto:
                // Each impact plays its sheet from frame 0 through its last frame.
                _effects.Add((_arrowHit!, 0, _arrowHit!.Frames - 1, 0.06f, at, _clock, Colors.White, SpriteScale));
                break;
            case ProjectileKind.PlayerPower:
                _effects.Add((_etherImpact!, 0, _etherImpact!.Frames - 1, 0.05f, at, _clock, Colors.White, SpriteScale));
                break;
            default:
                _effects.Add((_chaosImpact!, 0, _chaosImpact!.Frames - 1, 0.07f, at, _clock, Colors.White, SpriteScale));
                break;
        }

        string sound = p.Spawn.Kind switch {
            ProjectileKind.PlayerAuto => "hit_auto",
            ProjectileKind.PlayerPower => "hit_power",
            _ => "hit_chaos" };
        Sfx.PlayAt(sound, at);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // City input is checked first, and marking it handled stops it from reaching other nodes.
        if (HandleCityInput(e))
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        // Everything after this point applies only during a hunt.
        if (!InHunt) return;
        if (HandleLootTap(e))
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        // `Echo: false` drops key-repeat events, so holding a key acts only once.
        if (e is InputEventKey { Pressed: true, Echo: false } k)
        {
            // Space picks up only while the pickup button is shown.
            if (k.PhysicalKeycode == Key.Space && _pickupButton!.Visible) { PickNearest(); return; }
            if (k.PhysicalKeycode == Key.E || k.PhysicalKeycode == Key.Tab) { CyclePriority(); return; }
            if (k.PhysicalKeycode == Key.R) { _client.Recall(); return; }

            // Key1–Key3 map to indices 0–2 of `_activeButtons`, which holds only the visible
            // buttons in layout order. If the power button is hidden, "1" presses the heal button.
            if (k.PhysicalKeycode is >= Key.Key1 and <= Key.Key3)
            {
                int index = (int)k.PhysicalKeycode - (int)Key.Key1;
                if (index < _activeButtons.Count) _activeButtons[index].Press();
            }
        }
    }

    /// <summary>
    /// Rebuilds `_activeButtons` from scratch on each call, placing the power, heal and guard
    /// buttons in that order.
    /// </summary>
    void UpdateSupportButtons(Snapshot s)
    {
        var w = _client.Welcome;
        bool combat = w is { InHunt: true, Spirit: false } && !Busy;

        Vector2 size = _huntHud!.Size;
        // Touch layouts use larger buttons and spacing; on desktop the bottom offset is fixed at
        // 56 px.
        float r = _isTouch ? 48 : 36, gap = _isTouch ? 16 : 12, margin = _isTouch ? 28 : 20;
        float bottom = _isTouch ? margin : 56;

        void Sync(SupportButton b, bool visible, string item, float cooldown, float active, string tip)
        {
            // The slot is the count of visible buttons already placed, so a hidden button leaves
            // no gap.
            int slot = _activeButtons.Count;
            b.Radius = r;
            // Hidden buttons and touch layouts show no key label.
            b.Key = _isTouch || !visible ? "" : (slot + 1).ToString();
            b.SetItem(item, tip + (b.Key.Length > 0 ? " (touche " + b.Key + ")" : ""));
            b.Visible = visible;
            // A cooldown that jumps up marks a fresh start; keep it as the full length.
            if (cooldown > b.Cooldown + 0.5f) b.FullCooldown = cooldown;
            b.Cooldown = cooldown;
            b.Active = active;
            if (!visible) return;
            // On desktop, slot 0 sits at x = 20 + 36 = 56 and slot 1 at 56 + 84 = 140. On touch,
            // the same distance is measured from the right edge.
            float x = margin + r + slot * (2 * r + gap);
            b.PlaceAt(new Vector2(_isTouch ? size.X - x : x, size.Y - bottom - r));
            _activeButtons.Add(b);
        }

        // Cleared before the `Sync` calls so slots are counted afresh each call.
        _activeButtons.Clear();
        Sync(_powerButton, combat && w!.PowerName.Length > 0, combat ? w!.PowerItem : "", s.PowerCooldown, 0,
            combat && w!.PowerName.Length > 0 ? w.PowerName + " : onde autour de toi, plus forte au contact" : "Pouvoir");
        // Set after `Sync` on each call.
        _powerButton.Fallback = "Pouvoir";
        Sync(_healButton, combat && w!.HealItem.Length > 0, combat ? w!.HealItem : "", s.HealCooldown, 0,
            "Soin immédiat de l'artefact monté");
        Sync(_guardButton, combat && w!.GuardItem.Length > 0, combat ? w!.GuardItem : "", s.GuardCooldown, s.GuardTime,
            "Réduction temporaire des dégâts");
    }

    void OnPowerBurst(PowerBurstMsg m)
    {
        // Both the centre and the radius are scaled from world units to pixels.
        var at = new Vector2(m.X, m.Y) * Px;
        _bursts.Add((at, m.Radius * Px, _clock));
        Sfx.PlayAt("hit_power", at);
    }

    void CyclePriority() => _client.SetPriority(_client.Priority.Next());

    /// <summary>
    /// Any priority without a listed label falls back to its enum name.
    /// </summary>
    static string ShortLabel(TargetPriority p) => p switch
    {
        TargetPriority.Nearest       => "Proche",
        TargetPriority.LowestHealth  => "Affaibli",
        TargetPriority.Fastest       => "Rapide",
        TargetPriority.Ranged        => "À distance",
        _ => p.ToString()
    };

    /// <summary>Combat motion vector, fire state and facing.</summary>
    (System.Numerics.Vector2 Move, bool Attack, System.Numerics.Vector2 Aim) ReadControls()
    {
        // `AutoMove` supplies the base vector, which keys, pad and touch then adjust or replace.
        System.Numerics.Vector2 m = AutoMove();

        // While busy, no input reaches the character.
        if (Busy) return (System.Numerics.Vector2.Zero, false, System.Numerics.Vector2.UnitX);

        // Each key adds ±1 on its axis, so opposite keys cancel. W+D gives (1, −1), length about
        // 1.41, which is passed on unscaled.
        if (Godot.Input.IsPhysicalKeyPressed(Key.W) || Godot.Input.IsPhysicalKeyPressed(Key.Up)) m.Y--;
        if (Godot.Input.IsPhysicalKeyPressed(Key.S) || Godot.Input.IsPhysicalKeyPressed(Key.Down)) m.Y++;
        if (Godot.Input.IsPhysicalKeyPressed(Key.A) || Godot.Input.IsPhysicalKeyPressed(Key.Left)) m.X--;
        if (Godot.Input.IsPhysicalKeyPressed(Key.D) || Godot.Input.IsPhysicalKeyPressed(Key.Right)) m.X++;

        var pad = Godot.Input.GetVector("ui_left", "ui_right", "ui_up", "ui_down");
        // Pad input replaces keyboard input only when it is longer. The touch stick on the next
        // line overrides both whenever it is non-zero.
        if (pad.LengthSquared() > m.LengthSquared()) m = new System.Numerics.Vector2(pad.X, pad.Y);

        if (_touch.Visible && _touch.Move.LengthSquared() > 0) m = new System.Numerics.Vector2(_touch.Move.X, _touch.Move.Y);
        return (m, false, System.Numerics.Vector2.UnitX); // combat attacks automatically
    }

    public override void _Process(double delta)
    {
        // Every effect timestamp in this class is measured against this accumulated clock.
        _clock += delta;
        var (move, attackHeld, aim) = ReadControls();
        _client.Update(delta, move, attackHeld, aim);
        _client.PruneProjectiles();
        SyncSpiritUi();

        // `OnHit` and `OnHeal` look up entity positions in this list, so they see the positions
        // from the latest frame.
        _frame.Clear();
        _frame.AddRange(_client.InterpolatedEntities());

        // The reference check rebuilds renderers only when the client holds a different map
        // object.
        if (_client.Map is { } map && !ReferenceEquals(map, _mapDrawn))
        {
            _mapDrawn = map;
            // A `Tiled` map is preferred over the `Decor` map.
            _tiled = (map.Tiled ?? map.Decor) is { } tm ? new TiledRenderer(tm, Px) : null;
            // A decor map whose textures are missing is not drawn.
            if (map.Tiled is null && _tiled is { MissingTexture: true }) _tiled = null;
            // Hunt decor is built only when no tiled renderer is in use.
            _huntDecor = _tiled is null && map.Dressing is { } dr
                ? Brimetia.Client.Decor.HuntDecorView.Create(map, dr, Px) : null;
            _mapLayer!.QueueRedraw();
            _aboveLayer!.QueueRedraw();
        }

        UpdateCity(delta);
        // Without a mover, the camera, HUD and lighting updates are skipped and only a redraw is
        // queued.
        if (_client.Mover is null) { QueueRedraw(); return; }

        var own = _client.OwnRenderPosition;
        var target = new Vector2(own.X, own.Y) * Px;

        // A step sound needs both movement input and an actual change in the drawn position. When
        // idle, `_nextStep` is pushed at least 0.08 s ahead, so the first step after starting to
        // move sounds no sooner than that.
        if (move.LengthSquared() > 0.01f && target.DistanceSquaredTo(_ownPx) > 0.0001f)
        {
            // No footsteps are played while the character is a spirit.
            if (_clock >= _nextStep && _client.Welcome?.Spirit != true)
            {
                Sfx.Play(InHunt ? "step_hunt" : "step_city");
                _nextStep = _clock + StepInterval;
            }
        }
        else _nextStep = Math.Max(_nextStep, _clock + 0.08);

        _ownPx = target;

        // Integer camera positions avoid shimmering pixels during movement.
        _camera.Position = CameraTarget(_ownPx).Round();
        UpdateStageTransition();
        UpdateRecall();
        UpdatePuitsHud();
        _lootGlow!.QueueRedraw();
        if (_lighting is not null && _client.Welcome is { } w)
        {
            // Other characters and scouts carry a light too.
            var torches = new List<(int Id, Vector2 At)>();
            // The own entity is excluded because its lamp is passed separately as `_ownPx`.
            foreach (var e in _frame)
                if ((BodyKinds.IsBody(e.Kind) || e.Kind == EntityKind.OrkScout) && e.Id != w.YourEntityId)
                    torches.Add((e.Id, ToPx(e.Position)));
            _lighting.UpdateLamps(_ownPx, true, torches);
        }

        if (_client.Latest is { } latest)
        {
            _hp.MaxValue = latest.MaxHealth;
            _hp.Value = latest.Health;
            string? powerName = _client.Welcome?.PowerName;
            // Example: a cooldown of 2.345 shows "2.3 s", and 0 shows "prêt".
            string powerText = powerName is { Length: > 0 }
                ? " · " + powerName + " : " + (latest.PowerCooldown > 0 ? $"{latest.PowerCooldown:F1} s" : "prêt")
                : "";
            _info.Text = $"{latest.Health:F0}/{latest.MaxHealth:F0} PV{powerText} · {_client.RoundTripMs} ms";
            UpdateSupportButtons(latest);
        }

        _objective.Text = _client.Objective ?? "";
        _objective.Modulate = _client.ObjectiveDone ? new Color(0.6f, 1f, 0.65f) : new Color(1f, 0.88f, 0.45f);

        // `_lastPriority` is null on the first frame, so no sound plays until the priority
        // actually changes, whatever caused the change.
        if (_lastPriority is { } prev && prev != _client.Priority) Sfx.Play("ui_select");
        _lastPriority = _client.Priority;
        // Button i stands for the priority whose enum value is i. `SetPressedNoSignal` updates the
        // button without emitting its pressed signal.
        for (int i = 0; i < _priorityButtons.Length; i++)
        {
            bool on = i == (int)_client.Priority;
            if (_priorityButtons[i].ButtonPressed != on) _priorityButtons[i].SetPressedNoSignal(on);
        }

        // Remove expired floating numbers.
        _floating.RemoveAll(f => _clock - f.Born > 0.8);

        // Forget spawn timestamps older than five seconds.
        foreach (var (id, at) in _spawnedAt)
            if (_clock - at > 5) _spawnedAt.Remove(id);

        QueueRedraw();
    }

    void OnHit(HitMsg hit)
    {
        // The hurt time is recorded even when no anchor is found below.
        _hurtAt[hit.TargetId] = _clock;
        Vector2? anchor = null;
        // The own character is anchored at the predicted `_ownPx`; others are anchored at their
        // position in `_frame`. A target missing from `_frame` gets no floating number.
        if (_client.Welcome is { } w && hit.TargetId == w.YourEntityId) anchor = _ownPx;
        else foreach (var e in _frame) if (e.Id == hit.TargetId) { anchor = new Vector2(e.Position.X, e.Position.Y) * Px; break; }
        if (anchor is null) return;

        bool self = _client.Welcome?.YourEntityId == hit.TargetId;
        if (self) Sfx.Play("hurt");
        // The number starts 10 px above the anchor with a random horizontal jitter of up to 4 px.
        _floating.Add((
            anchor.Value + new Vector2(GD.RandRange(-4, 4), -10),
            hit.Amount.ToString(),
            _clock,
            self ? new Color(1f, 0.4f, 0.4f) : new Color(1f, 0.95f, 0.6f)));
    }

    void OnHeal(HealMsg heal)
    {
        // Recorded before any early return, so regeneration and off-frame targets still get their
        // cue in `DrawSupportFx`.
        _heals.Add((heal.TargetId, _clock, heal.Regen));
        if (heal.Regen) return; // no floating number for regeneration

        Vector2? anchor = null;
        bool self = _client.Welcome?.YourEntityId == heal.TargetId;
        if (self) anchor = _ownPx;
        else foreach (var e in _frame) if (e.Id == heal.TargetId) { anchor = new Vector2(e.Position.X, e.Position.Y) * Px; break; }
        if (anchor is null) return;

        if (self) Sfx.Play("heal");
        _floating.Add((anchor.Value + new Vector2(GD.RandRange(-4, 4), -14),
            "+" + heal.Amount, _clock, new Color(0.45f, 1f, 0.5f)));
    }

    /// <summary>The three support cues: heal flash, regen pulse, guard glow.</summary>
    void DrawSupportFx(int id, Vector2 p)
    {
        // `t` drives the breathing and orbit animations.
        float t = (float)_clock;

        if (_guarded.TryGetValue(id, out var guardedAt))
        {
            // `fade` rises from 0 to 1 over the first 0.25 s of the guard, shrinking the radius
            // from 14 to 11 and removing the extra alpha. At 0.125 s, fade is 0.5 and the radius
            // is 12.5.
            float fade = Mathf.Clamp((float)(_clock - guardedAt) / 0.25f, 0, 1);
            float breathe = 0.5f + 0.5f * Mathf.Sin(t * 4);
            var c = p + new Vector2(0, -6);
            float radius = 11 + 3 * (1 - fade);
            // Amber shield glow with a slowly orbiting particle loop.
            DrawCircle(c, radius, GuardAmber with { A = 0.10f + 0.05f * breathe + 0.25f * (1 - fade) });
            // Seven points spaced Tau/6 apart make the last point land on the first, closing the
            // loop.
            var particles = new Vector2[7];
            for (int k = 0; k < 7; k++)
                particles[k] = c + Vector2.FromAngle(t * 0.6f + k * Mathf.Tau / 6) * radius;
            DrawPolyline(particles, GuardAmber with { A = 0.35f + 0.2f * breathe }, 1f, true);
            DrawArc(c, radius + 1, 0, Mathf.Tau, 32, GuardAmber with { A = 0.55f + 0.3f * breathe }, 1f, true);
        }

        // Every heal entry for this id draws its own cue, so overlapping heals stack.
        foreach (var (hid, at, regen) in _heals)
        {
            if (hid != id) continue;
            float age = (float)(_clock - at);
            if (regen)
            {
                // Gentle rising "+" glyphs. These small health cues are intentionally quiet.
                for (int k = 0; k < 2; k++)
                {
                    // `v` runs from 0 to 1 over 0.9 s, lifting the glyphs 10 px and fading them.
                    float v = age / 0.9f;
                    var c = p + new Vector2(k == 0 ? -5 : 5, -4 - 10 * v - 3 * k);
                    var col = HealGreen with { A = 0.7f * (1 - v) };
                    DrawLine(c - new Vector2(1.5f, 0), c + new Vector2(1.5f, 0), col);
                    DrawLine(c - new Vector2(0, 1.5f), c + new Vector2(0, 1.5f), col);
                }
            }
            else
            {
                // Expanding green ring plus bright particles for a direct heal.
                float v = age / 0.7f;
                // Halving the vertical scale turns the ring into a flat ellipse at the feet; the
                // transform is reset afterwards so the following draws are not squashed.
                DrawSetTransform(p + new Vector2(0, 1), 0, new Vector2(1, 0.5f));
                DrawArc(Vector2.Zero, 6 + 10 * v, 0, Mathf.Tau, 32, HealGreen with { A = 0.8f * (1 - v) }, 1.5f, true);
                DrawSetTransform(Vector2.Zero, 0, Vector2.One);
                DrawCircle(p + new Vector2(0, -6), 9, HealGreen with { A = 0.25f * (1 - v) });
                for (int k = 0; k < 6; k++)
                {
                    // The sideways offset is seeded by the heal's timestamp, so separate heals
                    // scatter their particles differently.
                    float rise = Mathf.Sin(k * 2.4f + (float)at) * 7;
                    var c = p + new Vector2(rise, -2 - 20 * v * (0.6f + 0.1f * k));
                    DrawCircle(c, 1.2f, new Color(0.8f, 1f, 0.8f, 1 - v));
                }
            }
        }
    }
}
