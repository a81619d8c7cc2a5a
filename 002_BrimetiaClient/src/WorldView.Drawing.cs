/*
 * Draws the world canvas on every redraw. It turns the latest entity frame into depth-sorted rows
 * of pixel position, radius and health. Along the way it keeps per-id state from one frame to the
 * next: telegraphs, guards, spawn times, motion tracks and last-seen poses. An id that was drawn
 * last frame and is missing now starts a death animation or a dissipating puff, but only if it was
 * hurt within the last second. Layers then go down in order: map objects and loot, deaths, bodies
 * interleaved with standing decor, spawn smoke, bursts, projectiles, effects and floating text.
 * The helpers at the end pick sprite sheets, smooth facing, draw bars and rings, and wire the loot
 * and puits UI to client events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using Brimetia.Shared.Sim;
using Godot;

namespace Brimetia.Client;

public partial class WorldView
{
    public override void _Draw()
    {
        // Nothing is drawn until both the map and the welcome exist. Without a snapshot, targetId
        // falls back to -1 and no row takes the target ring.
        if (_client.Map is not { } map || _client.Welcome is not { } welcome) return;
        int targetId = _client.Latest?.CurrentTargetId ?? -1;
        bool hunt = welcome.InHunt;

        // Rows are gathered unsorted and sorted by feet later. Radius is in tiles, Pos in pixels
        // and Fraction runs from 0 to 1.
        var entityRows = new List<(int Id, EntityKind Kind, Vector2 Pos, float Radius, float Fraction)>();
        var telegraphing = new HashSet<int>();
        // _zoneTelegraphs and _buildSlots are rebuilt every frame. _telegraphs and _guarded
        // persist by id and are pruned after the loop.
        _zoneTelegraphs.Clear();
        // A heal effect lives for RegenSparkle seconds if it is a regen, otherwise for HealBurst
        // seconds.
        _heals.RemoveAll(h => _clock - h.Born > (h.Regen ? RegenSparkle : HealBurst));
        var guarded = new HashSet<int>();
        _buildSlots.Clear();
        foreach (var e in _frame)
        {
            if (e.ZoneTelegraph) _zoneTelegraphs.Add(e.Id);
            if (e.Guarded)
            {
                guarded.Add(e.Id);
                // _guarded keeps the start time until the guard ends, so the guard sound plays
                // only on the first guarded frame of your own body.
                if (!_guarded.ContainsKey(e.Id))
                {
                    _guarded[e.Id] = _clock;
                    if (e.Id == welcome.YourEntityId) Sfx.Play("guard");
                }
            }
            if (e.Telegraph)
            {
                telegraphing.Add(e.Id);
                var pos = new Vector2(e.Position.X, e.Position.Y) * Px;
                // The leap direction is fixed on the first telegraph frame, aimed from the mob at
                // your body's pixel position then. Moving afterwards does not turn the warning
                // line.
                if (!_telegraphs.ContainsKey(e.Id)) _telegraphs[e.Id] = (_ownPx - pos).Normalized();
            }
            // Your own entity only feeds guard, telegraph and kind state here. Its row is added
            // below at the locally predicted _ownPx.
            if (e.Id == welcome.YourEntityId)
            {
                _ownKind = e.Kind;
                continue;
            }

            if (_dissipated.Contains(e.Id)) continue;
            // A freshly spawned mob hides behind a spawn smoke for a moment.
            if (!IsPlayerKind(e.Kind) && e.JustSpawned && !_motion.ContainsKey(e.Id)
                && !_spawnedAt.ContainsKey(e.Id) && _seenFirstSnapshot)
            {
                // Mobs already present before the first snapshot is seen never get smoke. Ids with
                // a motion track were drawn before, so they are skipped too.
                _spawnedAt[e.Id] = _clock;
                Sfx.PlayAt("spawn", new Vector2(e.Position.X, e.Position.Y) * Px);
            }
            // A spawning mob stays out of the rows, and so out of _lastSeen, for SpawnHidden
            // seconds.
            if (_spawnedAt.TryGetValue(e.Id, out double spawned) && _clock - spawned < SpawnHidden) continue;

            // Also the half-width of the leap warning line, drawn at radius * Px * 2 pixels.
            float radius = e.Kind switch
            {
                EntityKind.MonsterMelee => 0.38f,
                EntityKind.MonsterFast => 0.3f,
                EntityKind.MonsterRanged => 0.36f,
                EntityKind.ChaosGuardian => 0.48f,
                EntityKind.MonsterWolf => 0.28f,
                EntityKind.MonsterStalker => 0.36f,
                EntityKind.MonsterAlpha => 0.45f,
                EntityKind.MonsterMatriarch => 0.6f,
                _ => 0.35f,
            };
            // Health arrives scaled to 255: a byte of 255 gives 1.0 and 128 gives about 0.5.
            entityRows.Add((e.Id, e.Kind, new Vector2(e.Position.X, e.Position.Y) * Px, radius, e.HealthFraction / 255f));
            if (e.Kind is EntityKind.TowerSlot or EntityKind.RepairSlot or EntityKind.Wreck)
                _buildSlots.Add((e.Id, e.Kind, new Vector2(e.Position.X, e.Position.Y) * Px));
        }
        // Telegraphs and guards that ended are forgotten.
        foreach (var stale in _telegraphs.Keys.Where(id => !telegraphing.Contains(id)).ToList()) _telegraphs.Remove(stale);
        foreach (var stale in _guarded.Keys.Where(id => !guarded.Contains(id)).ToList()) _guarded.Remove(stale);

        var ownSnap = _client.Latest;
        // Max(1, MaxHealth) keeps a zero maximum from dividing by zero. For example, 30 of 40
        // gives 0.75.
        float ownFrac = ownSnap != null ? ownSnap.Health / Math.Max(1f, ownSnap.MaxHealth) : 1f;
        // A spirit or a rescue shows as such; an unknown body as the hero.
        var ownKind = welcome.Spirit ? EntityKind.Spirit
            : welcome.Rescue ? EntityKind.RescueBody
            : (BodyKinds.IsBody(_ownKind) ? _ownKind : EntityKind.Player);
        // Your body is drawn only while it is not dead and a mover exists.
        if (_ownDiedAt == null && _client.Mover != null)
            entityRows.Add((welcome.YourEntityId, ownKind, _ownPx, welcome.Radius, ownFrac));

        // The PNJs too.
        foreach (var npc in map.Objects)
            if (npc.Type == "pnj")
                entityRows.Add((NpcId(npc), NpcKind, ToPx(npc.Center), 0.4f, 1f));

        // Painter's order by feet.
        entityRows.Sort((a, b) => a.Pos.Y.CompareTo(b.Pos.Y));

        // This is set only after the loop, so mobs in the very first snapshot are treated as
        // already present.
        if (_client.Latest != null) _seenFirstSnapshot = true;
        DrawObjects(map);
        DrawGroundLoot();
        // In a hunt, a faint full circle marks the auto-attack range around your body.
        if (hunt) DrawArc(_ownPx, welcome.AutoAttackRange * Px, 0f, Mathf.Tau, 64,
            new Color(1f, 1f, 1f, 0.06f), 1f);
        // Only ids that made it into rows count as present. A dissipated or spawn-hidden id is not
        // drawn, and so does not refresh _lastSeen.
        var present = new HashSet<int>();
        foreach (var entry in entityRows) present.Add(entry.Id);
        List<int>? absent = null;
        // A vanished id dies on screen only if it was hurt within the last second. Otherwise it
        // simply left sight and is forgotten quietly.
        foreach (var (id, seen) in _lastSeen)
        {
            if (present.Contains(id)) continue;
            (absent ??= new List<int>()).Add(id);
            if (_dissipated.Contains(id)) continue;
            if (IsObjectiveKind(seen.Kind))
            {
                // Objectives don't leave corpses: just the dissipating puff.
                if (!IsDefenseKind(seen.Kind) && _hurtAt.TryGetValue(id, out double at) && _clock - at < 1.0)
                {
                    // The burst radius is 3 tiles for a chaos source and 1.8 tiles for any other
                    // objective, converted to pixels.
                    _bursts.Add((seen.Pos, (seen.Kind == EntityKind.ChaosSource ? 3f : 1.8f) * Px, _clock));
                    Sfx.PlayAt(seen.Kind == EntityKind.ChaosSource ? "boss_die" : "monster_die", seen.Pos);
                }
            }
            else
            {
                // Your own death is excluded here because it is drawn from _ownDiedAt.
                if (id != welcome.YourEntityId && _hurtAt.TryGetValue(id, out double at) && _clock - at < 1.0)
                {
                    // The speed from StageSlowMotion scales playback time, both when drawing the
                    // death and when deciding to drop it.
                    _dying.Add((seen.Kind, seen.Pos, seen.Facing, _clock, StageSlowMotion(seen.Kind)));
                    if (!IsPlayerKind(seen.Kind))
                        Sfx.PlayAt(IsBossKind(seen.Kind) ? "boss_die" : "monster_die", seen.Pos);
                }
            }
        }
        // Forgetting happens after the loop so that _lastSeen is not changed while it is being
        // enumerated.
        if (absent != null) foreach (var id in absent) { _lastSeen.Remove(id); _hurtAt.Remove(id); _attackFacing.Remove(id); }
        // Played once through; then dropped.
        _dying.RemoveAll(d => (_clock - d.Born) * d.Speed
            > _hurtDie[d.Kind].Die.Duration + DeathFade);
        foreach (var d in _dying) DrawDeath(d.Kind, d.Pos, d.Facing, d.Born, d.Speed);
        DrawStageGhosts();
        // Your own death stays at _ownDeathPx and keeps the facing recorded while you were alive.
        if (_ownDiedAt is { } ownDiedAt) DrawDeath(
            BodyKinds.IsBody(_ownKind) ? _ownKind : EntityKind.Player, _ownDeathPx, _ownFacing, ownDiedAt);
        // Where the current target stands, if it is in sight.
        Vector2? targetPx = null;
        // targetPx stays null when the target is not among the drawn rows.
        foreach (var entry in entityRows) if (entry.Id == targetId) targetPx = entry.Pos;
        Action? drawOwnGhost = null;
        bool ownBuried = false;
        // The standing decor gets the visible area in canvas coordinates: the inverse canvas
        // transform applied to the viewport rect.
        _huntDecor?.BeginStanding(GetViewport().GetCanvasTransform().AffineInverse() * GetViewportRect());
        foreach (var (id, kind, p, radius, fraction) in entityRows)
        {
            // Decor standing at or above this row's feet is drawn first, so trees and bodies
            // overlap by depth.
            _huntDecor?.DrawStandingUpTo(this, p.Y);
            // Only bodies drawn after your own (lower on screen, so in front) can bury it, because
            // drawOwnGhost is still null before that.
            if (drawOwnGhost != null && !ownBuried && id != welcome.YourEntityId && Covers(kind, p, _ownPx)) ownBuried = true;
            // A PNJ draws itself.
            if (kind == NpcKind) { DrawNpc(map, id, p); continue; }
            // Track also records this position, so the next frame measures movement from here.
            var (track, moving) = Track(id, p);
            // Your own body faces its target, not where you last stepped.
            if (id == welcome.YourEntityId && targetPx is { } target && (target - p).LengthSquared() > 0.01f)
                track = target - p;
            // Otherwise a recent attack carries its facing for a while.
            else if (_attackFacing.TryGetValue(id, out var pointed) && _clock < pointed.Until && pointed.Facing.LengthSquared() > 0f)
                track = pointed.Facing;
            // This pose is what the death animation uses if the id vanishes next frame.
            _lastSeen[id] = (kind, p, track);
            if (id == welcome.YourEntityId) _ownFacing = track;
            // The target ring is drawn before the body, so it lies underneath.
            if (id == targetId) DrawTargetRing(p);
            if (IsObjectiveKind(kind))
            {
                DrawObjective(kind, p, id, fraction);
                // An objective gets a bar only if its kind has an offset and it still has health.
                if (ObjectiveBarOffset(kind) is { } barY && fraction > 0f) DrawHealthBar(p + new Vector2(0f, barY), fraction);
                continue;
            }
            int animationRow = SpriteSheet.Row(track);
            var tint = kind == EntityKind.Spirit
                ? new Color(0.8f, 0.92f, 1f, 0.85f)
                : (BodyKinds.IsBody(kind) && id != welcome.YourEntityId ? new Color(0.75f, 0.9f, 1f, 1f) : Colors.White);
            if (kind == EntityKind.Spirit)
                DrawCircle(p + new Vector2(0f, -6f), 9f, new Color(0.5f, 0.8f, 1f, 0.15f));
            var (hurtSheet, _) = _hurtDie[kind];
            if (_zoneTelegraphs.Contains(id))
            {
                // Alpha pulses between 0.05 and 0.45, at 14 radians per second, roughly 2.2 times
                // a second.
                float pulse = 0.25f + 0.2f * Mathf.Sin((float)_clock * 14f);
                float novaRadius = NovaRadius(kind) * Px;
                DrawCircle(p, novaRadius, new Color(1f, 0.15f, 0.1f, pulse * 0.5f));
                DrawArc(p, novaRadius, 0f, Mathf.Tau, 48, new Color(1f, 0.35f, 0.25f, pulse + 0.35f), 2f);
                tint = new Color(1f, 0.55f, 0.5f, 1f);
            }
            if (_telegraphs.TryGetValue(id, out Vector2 leapDir))
            {
                float pulse = 0.35f + 0.25f * Mathf.Sin((float)_clock * 18f);
                var tip = p + leapDir * LeapLength(kind) * Px;
                // A translucent band as wide as the body's diameter is drawn under a thin bright
                // core line.
                DrawLine(p, tip, new Color(1f, 0.15f, 0.1f, pulse * 0.6f), radius * Px * 2f);
                DrawLine(p, tip, new Color(1f, 0.3f, 0.2f, pulse + 0.2f), 1.5f);
                tint = new Color(1f, 0.55f, 0.5f, 1f);
                animationRow = SpriteSheet.Row(leapDir);
                if (kind == EntityKind.MonsterStalker)
                { _stalkerJump.DrawFrame(this, p, animationRow, 0, ScaleOf(kind), tint); DrawHealthBar(p + new Vector2(0f, -14f), fraction); continue; }
            }
            if (_hurtAt.TryGetValue(id, out double hitAt) && _clock - hitAt < hurtSheet.Duration)
            {
                // The frame index comes from elapsed time: 0.25 s at 0.1 s per frame gives frame
                // 2.
                int df = (int)((_clock - hitAt) / hurtSheet.FrameSeconds);
                hurtSheet.DrawFrame(this, p, animationRow, df, ScaleOf(kind), tint);
                // A ghost of your body is kept as a closure with the same frame, so it can be
                // redrawn later over whatever covers it.
                if (id == welcome.YourEntityId) drawOwnGhost = () => hurtSheet.DrawFrame(this, p, animationRow, df, ScaleOf(kind), GhostTint, false);
            }
            else
            {
                var sheet = BodySheet(kind, moving);
                // Offsetting time by id times 0.37 keeps bodies of the same kind from animating in
                // lockstep.
                double t = _clock + id * 0.37;
                sheet.Draw(this, p, animationRow, t, ScaleOf(kind), tint);
                if (id == welcome.YourEntityId)
                    drawOwnGhost = () => sheet.Draw(this, p, animationRow, t, ScaleOf(kind), GhostTint, false);
            }
            if (IsPlayerKind(kind)) DrawSupportFx(id, p);
            if (hunt) DrawHealthBar(p + new Vector2(0f, HealthBarY(kind)), fraction);
        }
        // Any decor below every body is drawn last.
        _huntDecor?.DrawStandingUpTo(this, float.MaxValue);
        // A covered player shows through as a ghost over what covers it.
        if (ownBuried) drawOwnGhost!();

        // Smoke is driven from _frame rather than from rows, so it shows while the mob itself is
        // still hidden.
        foreach (var e in _frame)
            if (_spawnedAt.TryGetValue(e.Id, out double born))
            {
                // The smoke plays once: it is drawn until its frame index passes the sheet's frame
                // count.
                int f = (int)((_clock - born) / _spawnSmoke.FrameSeconds);
                if (f < _spawnSmoke.Frames)
                    _spawnSmoke.DrawFrame(this, new Vector2(e.Position.X, e.Position.Y) * Px, 0, f, SpriteScale, new Color(0.85f, 0.8f, 1f, 0.95f));
            }

        // Hunt FX - a burst where an objective goes away.
        _bursts.RemoveAll(b => _clock - b.Born > 0.6);
        foreach (var (p, radius, born) in _bursts)
        {
            float age = (float)(_clock - born);
            // t reaches 1 at 0.35 s. Fade holds at 1 until 0.2 s and then falls to 0 by 0.6 s,
            // when the burst is dropped.
            float t = Mathf.Clamp(age / 0.35f, 0f, 1f), fade = 1f - Mathf.Clamp((age - 0.2f) / 0.4f, 0f, 1f);
            // This eases out: at t = 0.5 the size is already 0.75 of the radius.
            float size = radius * (1f - (1f - t) * (1f - t));
            DrawCircle(p, size, new Color(0.55f, 0.85f, 1f, 0.18f * fade));
            DrawArc(p, size, 0f, Mathf.Tau, 64, new Color(0.7f, 0.92f, 1f, 0.9f * fade), 3f);
        }

        // Every projectile in flight, along the way of its own shot.
        foreach (var shot in _client.Projectiles.Values)
        {
            var shotPos = ToPx(_client.ProjectilePosition(shot));
            var shotDir = new Vector2(shot.Spawn.Velocity.X, shot.Spawn.Velocity.Y);
            switch (shot.Spawn.Kind)
            {
                case ProjectileKind.PlayerAuto: _arrow.Draw(this, shotPos, shotDir); break;
                case ProjectileKind.PlayerPower: _etherMissile.Draw(this, shotPos, shotDir); break;
                // Any projectile kind other than the two player shots is drawn as a chaos missile.
                default: _chaosMissile.Draw(this, shotPos, shotDir); break;
            }
        }

        // Combat FX: slashes, impacts, flashes.
        _effects.RemoveAll(e => (_clock - e.Born) / e.FrameSeconds > e.To - e.From + 1);
        foreach (var e in _effects)
        {
            int fi = e.From + (int)((_clock - e.Born) / e.FrameSeconds);
            // This check covers the moment elapsed time equals the count exactly, where fi would
            // be To + 1.
            if (fi <= e.To) e.Sheet.DrawFrame(this, e.Pos, fi, e.Scale, e.Tint);
        }

        // Floating texts over what scored points.
        var font = ThemeDB.FallbackFont;
        foreach (var (pos, text, born, color) in _floating)
        {
            float age = (float)(_clock - born);
            var tint = color;
            // Text loses opacity linearly over 0.8 s while rising 12 pixels a second.
            tint.A = 1f - age / 0.8f;
            DrawString(font, pos + new Vector2(-4f, -age * 12f), text,
                fontSize: 8, modulate: tint);
        }
    }

    // ---- Drawing helpers. ----

    private void DrawMap(CanvasItem canvas)
    {
        if (_mapDrawn is not { } map) return;
        // The tiled map wins, then the hunt decor, else plain tiles.
        if (_tiled != null) { _tiled.Draw(canvas); return; }
        if (_huntDecor != null) { _huntDecor.Draw(canvas); return; }

        for (int y = 0; y < map.Height; y++)
        for (int x = 0; x < map.Width; x++)
        {
            var rect = new Rect2(x * Px, y * Px, Px, Px);
            if (map.IsSolid(x, y))
                _tiles.DrawWall(canvas, rect, y + 1 < map.Height && !map.IsSolid(x, y + 1));
            else _tiles.DrawFloor(canvas, rect, x, y);
        }
    }

    /// <summary>
    /// Match order matters. A family walk sheet is used whether or not the body moves, while body
    /// looks and the hero fall back to idle or walk sheets.
    /// </summary>
    private SpriteSheet BodySheet(EntityKind kind, bool moving = false) => kind switch
    {
        EntityKind.MonsterMelee => _melee,
        EntityKind.MonsterFast => _fast,
        EntityKind.MonsterRanged => _ranged,
        EntityKind.ChaosGuardian => _guardian,
        EntityKind.MonsterWolf => _wolf,
        EntityKind.MonsterStalker => _stalker,
        EntityKind.MonsterAlpha => _alpha,
        EntityKind.MonsterMatriarch => _matriarch,
        EntityKind.RescueBody => moving ? _rescueWalk : _rescueIdle,
        EntityKind.Spirit => moving ? _spiritWalk : _spiritIdle,
        _ when _familyWalk.TryGetValue(kind, out var family) => family,
        // A body look has its own idle and walk sheets.
        _ when _bodyLooks.TryGetValue(kind, out var look) => moving ? look.Walk : look.Idle,
        _ => moving ? _heroWalk : _heroIdle,
    };

    /// A dying body: played once over its sheet, then fading away.
    private void DrawDeath(EntityKind kind, Vector2 p, Vector2 facing, double born, float speed = 1f)
    {
        // After the die sheet has played through, alpha fades linearly to 0 over DeathFade
        // seconds.
        var dieSheet = _hurtDie[kind].Die;
        double played = (_clock - born) * speed;
        float fade = played <= dieSheet.Duration ? 1f
            : Mathf.Clamp(1f - (float)((played - dieSheet.Duration) / DeathFade), 0f, 1f);
        dieSheet.DrawFrame(this, p, SpriteSheet.Row(facing),
            (int)(played / dieSheet.FrameSeconds), ScaleOf(kind), new Color(1f, 1f, 1f, fade));
    }

    private void DrawTargetRing(Vector2 p)
    {
        var dim = new Color(1f, 0.9f, 0.3f, 1f);
        // Squashing y by half turns the circle into a ground ellipse one pixel below the feet. The
        // transform is reset after, so later draws are not squashed.
        DrawSetTransform(p + new Vector2(0f, 1f), 0f, new Vector2(1f, 0.5f));
        DrawArc(Vector2.Zero, 9f, 0f, Mathf.Tau, 24, dim, 1.5f);
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// A steadier read of where a body is going than one wobbly step: only a real step turns it,
    /// and it still counts as moving for a beat after.
    private (Vector2 Facing, bool Moving) Track(int id, Vector2 p)
    {
        // A new track starts facing (1, 1) with MovedAt -1, so it does not count as moving.
        if (!_motion.TryGetValue(id, out var track)) track = (p, new Vector2(1, 1), -1);
        var moved = p - track.LastPos;
        // Only a step longer than 0.2 px (0.04 squared) changes facing. Smaller drifts just
        // advance LastPos, so they never add up into a turn.
        if (moved.LengthSquared() > 0.04f) track = (p, moved, _clock);
        else track.LastPos = p;
        _motion[id] = track;
        // A body counts as moving for 0.15 s after its last real step.
        return (track.Facing, _clock - track.MovedAt < 0.15);
    }

    private void DrawHealthBar(Vector2 center, float fraction)
    {
        // The bar is 12 by 2 pixels, centred on the given point, with its fill clamped to the 0 to
        // 1 range.
        var topLeft = center - new Vector2(6f, 2f);
        DrawRect(new Rect2(topLeft, new Vector2(12f, 2f)), new Color(0f, 0f, 0f, 0.6f));
        DrawRect(new Rect2(topLeft, new Vector2(12f * Mathf.Clamp(fraction, 0f, 1f), 2f)),
            new Color(0.4f, 0.95f, 0.45f, 1f));
    }

    // ---- Loot & puits. ----
    private void BuildPuits(Control huntRoot)
    {
        // Loot glowing on the floor, drawn additively.
        _lootGlow = new FxNode { ZIndex = 3, Drawer = DrawLootGlow,
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add } };
        AddChild(_lootGlow);
        _pickupButton = new Button { FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(220f, 56f), Visible = false };
        _pickupButton.AddThemeFontSizeOverride("font_size", 18);
        _pickupButton.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.6f));
        // Pressing the button picks up the nearest loot. It never takes focus, so keyboard input
        // stays with the game.
        _pickupButton.Pressed += PickNearest;
        huntRoot.AddChild(_pickupButton);
        // These subscriptions are the ones UnbindPuits removes, so the two calls must stay paired.
        _client.GroundLoot += OnGroundLoot;
        _client.PuitsLanding += OnPuitsLanding;
    }

    private void UnbindPuits()
    {
        _client.GroundLoot -= OnGroundLoot;
        _client.PuitsLanding -= OnPuitsLanding;
    }

    /// The per-hunt state starts over.
    private void ResetPuits()
    {
        // The landing node, if any, is freed and cleared, so a new hunt builds its own.
        _landing?.QueueFree();
        _landing = null;
        _lootBorn.Clear();
        _lootRefused.Clear();
        _stairsSeen = default;
    }

    /// <summary>
    /// Rarity strings are matched exactly. Any other value gets the neutral colour.
    /// </summary>
    private static Color RarityColor(string rarity) => rarity switch
    {
        "rare" => new Color(1f, 0.72f, 0.25f),
        "peu courante" => new Color(0.4f, 0.75f, 1f),
        _ => new Color(0.92f, 0.9f, 0.82f),
    };

    private Texture2D? LootIcon(string item)
    {
        // A null lookup result is cached too, so an item without an icon is not asked for again.
        if (!_lootIcons.TryGetValue(item, out var icon))
            _lootIcons[item] = icon = InventoryPanel.Icon(item)?.Texture;
        return icon;
    }
}
