using System;
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using Godot;

namespace Brimetia.Client;

public partial class WorldView : Node2D
{
    // ── The stage transition: one curve, one cascade, seen by every client ─

    void OnStageCleared(StageClearedMsg m)
    {
        // Starting a new stage midway through a cascade must not leave the
        // previous curve and flood active.
        ResetStageTransition();
        _stageAt = _clock;
        _stageCenter = ToPx(m.At);
        // A shorter, zero or negative duration still gives a 1.5 s stage.
        _stageSeconds = Math.Max(1.5, m.Seconds);
        // Each stage sounds its flood and peak cues once.
        _floodSounded = _peakSounded = false;
        int order = 0;
        foreach (var (id, kind, at) in m.Dissipated)
        {
            _dissipated.Add(id);
            // Each one starts from where it was last seen, and lets go later
            // the farther it stood from the centre.
            var (from, facing) = _lastSeen.TryGetValue(id, out var seen)
                ? (seen.Pos, seen.Facing)
                : (ToPx(at), Vector2.One);
            // Measured in cells rather than pixels.
            var cellsAway = from.DistanceTo(_stageCenter) / Px;
            // Ghosts 14 cells or more from the centre all wait the full 0.55 s more, and one
            // 7 cells away waits half of it. The order % 3 term staggers neighbours by 0, 0.04 or
            // 0.08 s.
            var releaseAt = FloodFullBefore + 0.55 * Mathf.Clamp(cellsAway / 14f, 0f, 1f) + 0.04 * (order % 3);
            // order is incremented here, so seeds run 7919, 15838 and so on, one per ghost.
            _ghosts.Add(new(id, kind, from, facing, releaseAt, (++order) * 7919));
        }
        _stageFlood.Visible = true;
        Sfx.PlayAt("portal", _stageCenter);
    }

    /// The bosses' inhale as the stage clears. Short, because the arena is live.
    float StageSlowMotion(EntityKind kind)
        => _stageAt is { } t && _clock - t < 0.4 && IsBossKind(kind) ? SlowMotion : 1f;

    void UpdateStageTransition()
    {
        if (_stageAt is not { } started) return;
        var t = _clock - started;
        if (!StageActive)
        {
            ResetStageTransition();
            // Without this redraw the glow canvas would keep the last rings it drew.
            _stageGlow.QueueRedraw();
            return;
        }
        foreach (var g in _ghosts)
            if (!g.Burst && t >= g.Delay)
            {
                g.Burst = true;
                Sfx.PlayAt("spawn", g.Pos);
            }
        if (!_floodSounded && t >= FloodStart) { _floodSounded = true; Sfx.Play("incarnate"); }
        if (!_peakSounded && t >= _stageSeconds - FloodFullBefore)
        {
            _peakSounded = true;
            Sfx.Play("portal");
        }
        // Set at most once: by a revealed panel, or 1.5 s past the stage's length if none is
        // revealed, so the flood always lifts.
        _stagePanelAt ??= t > _stageSeconds + 1.5 ? _clock : null;
        // Zooms in by up to 7 % over 1.65 s, then back over 0.8 s from the panel moment. While
        // that moment is unset, the second factor stays 1.
        var zoom = (float)(SmoothStep(0, 1.65, t) * (1 - SmoothStep(0, 0.8, _clock - (_stagePanelAt ?? _clock))));
        _camera.Zoom = new Vector2(Zoom, Zoom) * (1f + 0.07f * zoom);
        _floodMaterial.SetShaderParameter("center", _stageCenter);
        _floodMaterial.SetShaderParameter("radius", FloodRadius(t));
        // Full until the panel moment, then linear to zero over the same 0.8 s as the zoom.
        _floodMaterial.SetShaderParameter("fade", 1f - (float)Math.Clamp(((_clock - (_stagePanelAt ?? _clock)) / FloodFade), 0d, 1d));
        _floodMaterial.SetShaderParameter("time", (float)t);
        _stageGlow.QueueRedraw();
        _stageFlood.QueueRedraw();
    }

    /// The panel fades in with the loot's bounce timing, and marks the moment
    /// the flood starts to lift.
    void RevealStagePanel(Control panel)
    {
        if (_stageAt is null) return;
        // Only the first reveal sets the moment the flood starts to lift.
        _stagePanelAt ??= _clock;
        panel.Modulate = new Color(1, 1, 1, 0);
        CreateTween().TweenProperty(panel, "modulate:a", 1f, LootBounce).SetDelay(0.1);
    }

    /// The white rises until its lower edge has passed the ground point of every
    /// corner of the view: the passage is offscreen, hearts and players included,
    /// with 50 % to spare.
    float FloodRadius(double t)
    {
        // Cubed, so at half the ramp the radius is an eighth of the cover. It reaches full cover
        // at _stageSeconds - FloodFullBefore, the same moment the peak sound plays.
        var ramp = Math.Clamp((t - FloodStart) / (_stageSeconds - FloodFullBefore - FloodStart), 0d, 1d);
        return (float)(CoverRadius(_stageCenter) * ramp * ramp * ramp);
    }

    /// What the camera sees reaches at most as far as its corners are from the
    /// centre; this is the soonest the floor is guaranteed to be white.
    float CoverRadius(Vector2 center)
    {
        // Half the world extent the camera sees. A 1280×720 viewport at zoom 2 gives 320×180.
        var half = GetViewportRect().Size / _camera.Zoom / 2f;
        var anchor = _camera.Position; // anchor mode CENTER
        var far = 0f;
        foreach (var corner in new[] { anchor - half, anchor + half, anchor + new Vector2(half.X, -half.Y), anchor + new Vector2(-half.X, half.Y) })
            far = Math.Max(far, corner.DistanceTo(center));
        return far * 1.5f + 40f; // outside the curtain's gradient
    }

    /// The same smooth start as the client's animations, so this curve is the one
    /// their easings were written against.
    static double SmoothStep(double from, double to, double x)
    {
        // from and to must differ. With u = 0.25 the result is 0.15625.
        var u = Math.Clamp((x - from) / (to - from), 0d, 1d);
        return u * u * (3 - 2 * u);
    }

    /// The dissipated hearts are drawn over their own graves: the thing itself,
    /// while it still stands, about to let go.
    void DrawStageGhosts()
    {
        if (_stageAt is not { } started) return;
        var t = _clock - started;
        foreach (var g in _ghosts)
        {
            // Bodies are drawn only until release. The beam and particles that follow are drawn in
            // DrawStageGlow.
            if (t >= g.Delay) continue;
            // 0 at the clear and 1 at release, taking alpha from 1 down to 0.7.
            var shrink = (float)(t / g.Delay);
            // In the last 40 % of the wait the body shakes by −1, 0 or +1 px, stepping 40 times a
            // second. The seed offsets each ghost's phase.
            var offset = shrink > 0.6f ? new Vector2(((int)(_clock * 40) + g.Seed) % 3 - 1, 0) : Vector2.Zero;
            BodySheet(g.Kind).Draw(this, g.Pos + offset, SpriteSheet.Row(g.Facing), _clock * 0.5 + g.Id * 0.37, ScaleOf(g.Kind), new Color(1, 1, 1, 1 - 0.3f * shrink));
        }
    }

    /// The rings carry an ease-out cubic. Past [FloodStart] they are gone, so
    /// nothing of either curve runs over the flood.
    void DrawStageGlow(CanvasItem c)
    {
        if (_stageAt is not { } started) return;
        var t = _clock - started;
        for (int i = 0; i < 2; i++)
        {
            // Two rings, the second 0.18 s behind, each expanding over 0.6 s, so both are done by
            // 0.78 s.
            var p = (t - i * 0.18) / 0.6;
            if (p is < 0 or > 1) continue;
            // Ease-out cubic out to 7 and 5 cells.
            var r = (float)(1 - Math.Pow(1 - p, 3)) * (7 - 2 * i) * Px;
            c.DrawArc(_stageCenter, r, 0, Mathf.Tau, 64, Gold * (float)(1 - p), 2f * (2 - i));
        }
        // Live until the flood takes over.
        if (t < _stageSeconds)
        {
            // Beats at 9 rad/s and fades in over the first 0.3 s.
            var beat = (float)(0.5 + 0.5 * Math.Sin(t * 9)) * (float)SmoothStep(0, 0.3, t);
            c.DrawCircle(_stageCenter, 6f + 3f * beat, Gold * (0.35f + 0.25f * beat));
        }
        foreach (var g in _ghosts)
        {
            // When this one is released, seen from where it stood, and how this
            // client draws it.
            var local = t - g.Delay;
            var row = SpriteSheet.Row(g.Facing);
            var sheet = BodySheet(g.Kind);
            var scale = ScaleOf(g.Kind);

            if (local < 0)
            {
                // A pale copy that grows stronger while the stage is gathered.
                var strength = (float)Math.Pow(t / g.Delay, 2);
                // The squared strength is a quarter at half the wait. The phase matches the body
                // drawn before release, so both show the same frame.
                sheet.Draw(c, g.Pos, row, _clock * 0.5 + g.Id * 0.37, scale, Pale * 0.9f * strength);
            }
            else
            {
                // Released: stretched upward into a beam of light that fades.
                if (local < FloodFullBefore)
                {
                    // Over FloodFullBefore the figure narrows to a quarter of its width and
                    // stretches to 2.8 times its height.
                    var pass = (float)(local / FloodFullBefore);
                    c.DrawSetTransform(g.Pos, 0, new Vector2(1 - 0.75f * pass, 1 + 1.8f * pass));
                    sheet.Draw(c, Vector2.Zero, row, 0, scale, Pale * (1 - pass));
                    // Restores the identity transform, or the beam and particles would be
                    // stretched too.
                    c.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
                    var width = (1 - pass) * 6;
                    // The beam is 6 px wide and narrows to nothing, running from 120 px above the
                    // ghost to 4 px below.
                    c.DrawRect(new Rect2(g.Pos.X - width / 2f, g.Pos.Y - 120f, width, 124f), Gold * (0.7f * (1 - pass)));
                }
                // 1.1 s is the longest life below, so past it no particle is left.
                if (local < 1.1)
                {
                    // Reseeded with the same seed every frame, so each particle keeps its
                    // velocity, life and start from frame to frame, and its position depends only
                    // on local. The four draws per particle must stay ahead of the skip below, or
                    // later particles would take other values once an earlier one expires.
                    var rng = new RandomNumberGenerator { Seed = unchecked((ulong)g.Seed) };
                    for (int p = 0; p < 12; p++)
                    {
                        var vx = rng.RandfRange(-14, 14);
                        var vy = rng.RandfRange(-40, -18);
                        var life = rng.RandfRange(0.6f, 1.1f);
                        var home = g.Pos + new Vector2(rng.RandfRange(-6, 6), rng.RandfRange(-14, 2));
                        if (local > life) continue;
                        // Fade goes in quarter steps: at 40 % of life, 0.6 shows as 0.5.
                        var fade = Mathf.Snapped(1 - (float)local / life, .25f);
                        // Held to a 2 px grid, the same as the particle size.
                        var at = (home + new Vector2(vx * (float)local, vy * (float)local)).Snapped(new Vector2(2, 2));
                        // Particles 0, 3, 6 and 9 are pale and the rest are gold.
                        c.DrawRect(new Rect2(at, new Vector2(2, 2)), (p % 3 == 0 ? Pale : Gold) * fade);
                    }
                }
            }
        }
    }

    /// The final fill is a rectangle that covers the camera's whole visible area
    /// whatever the zoom or the viewport size: viewport / zoom gives the world
    /// extent the camera sees, centred on the camera.
    void DrawStageFlood(CanvasItem c)
    {
        if (_stageAt is null) return;
        var visible = GetViewportRect().Size / _camera.Zoom;
        // Spans one visible extent past each side of the camera.
        c.DrawRect(new Rect2(_camera.Position - visible, visible * 2), Colors.White);
    }

    void BuildWarPanel(Control parent)
    {
        // Ignoring the mouse lets clicks pass through to the world below.
        _warPanel = new PanelContainer
        {
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            OffsetLeft = Px,
            OffsetTop = 76,
        };
        _warPanel.CustomMinimumSize = new Vector2(340, 0);
        _warPanel.AddThemeStyleboxOverride("panel", DialoguePanel.PanelStyle());
        var box = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", 6);
        _warPanel.AddChild(box);

        _warTitle = new Label { Modulate = new Color(1.0f, 0.85f, 0.7f) };
        box.AddChild(_warTitle);
        _warGauge = new WarGauge { CustomMinimumSize = new Vector2(0, 26), MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddChild(_warGauge);
        _warTrend = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _warTrend.AddThemeFontSizeOverride("font_size", 16);
        box.AddChild(_warTrend);
        _warArenas = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, Modulate = new Color(1, 1, 1, 0.8f) };
        _warArenas.AddThemeFontSizeOverride("font_size", 16);
        box.AddChild(_warArenas);
        parent.AddChild(_warPanel);
    }

    void UpdateWarPanel()
    {
        var war = _client.War;
        // Hidden when there is no front data and during a hunt.
        _warPanel.Visible = war is not null && !InHunt;
        // The texts are rebuilt only when the front differs from the one last shown.
        if (war is null || war == _warShown) return;
        _warShown = war;
        _warTitle.Text = war.Contested > 0
            ? $"Front · couronne {war.Contested} disputée · {war.Held}/{war.Crowns} tenues"
            : $"Front · les {war.Crowns} couronnes sont libérées";
        _warGauge.Value = war.Gauge;
        _warTrend.Text = WarTrendText(war);
        // An open epic battle takes green first. Otherwise −75 or below is red, and −50 or below
        // is orange.
        _warTrend.Modulate = war.EpicHoursLeft >= 0 ? new Color(0.7f, 1f, 0.75f)
            : war.Gauge <= -75f ? new Color(1f, 0.55f, 0.5f)
            : war.Gauge <= -50f ? new Color(1f, 0.8f, 0.5f)
            : Colors.White;
        _warArenas.Text = (war.Arenas.Length == 0 ? "Arènes : aucune n'est ouverte pour l'instant."
            : "Arènes : " + string.Join(" · ", System.Linq.Enumerable.Select(war.Arenas, arena =>
            {
                // Epic arenas are listed without a role.
                var role = arena.Id.StartsWith("epique") ? null : arena.Defense ? "défense" : "conquête";
                return role is null ? $"{arena.Name}, {arena.Players}/{arena.Capacity}"
                    : $"{arena.Name} ({role}, {arena.Players}/{arena.Capacity})";
            })))
            + $"\nTours : {MathF.Round(war.TowerCoverage * 100)} % de couverture · dépôt : {war.DepotMaterials} matériaux, {war.DepotParts} pièces, {war.DepotCells} cellules";
    }

    internal static string WarTrendText(WarFrontMsg war)
    {
        var state = $"Jauge {Signed(war.Gauge)}";
        // A negative value means no epic battle. Zero still counts as open and reads "1 min".
        if (war.EpicHoursLeft >= 0)
            return $"{state} · bataille épique ouverte, encore {Duration(war.EpicHoursLeft)}";
        // No trend: the front is still, or pinned at the floor.
        if (war.TrendPerHour == 0)
            return war.Held == 0 ? $"{state} · le Chaos est aux remparts" : state;
        var trend = $"{state} · {Signed(war.TrendPerHour)} par heure";
        // A negative value means no fall is forecast.
        return war.HoursUntilFall < 0 ? trend
            : $"{trend} · chute de la couronne {war.Held} dans {Duration(war.HoursUntilFall)} sans défense";
    }

    static string Signed(float v)
    {
        // Negative values take the minus sign U+2212, and zero takes no sign.
        var sign = v > 0 ? "+" : v < 0 ? "−" : "";
        var abs = MathF.Abs(v);
        // One decimal below 10 in size: 3.14 gives "+3.1" and 12.6 gives "+13". The separator
        // follows the current culture.
        return sign + abs.ToString(v != 0 && MathF.Abs(v) < 10 ? "0.0" : "0");
    }

    static string Duration(float hours)
    {
        // Under an hour shows minutes, never fewer than one: 0.5 gives "30 min".
        if (hours < 1) return $"{Math.Max(1, (int)MathF.Round(hours * 60))} min";
        var h = (int)MathF.Round(hours);
        // 48 h and over is shown in days: 50 gives "2 j 2 h", 72 gives "3 j", and 47 stays "47 h".
        return h >= 48 ? h % 24 == 0 ? $"{h / 24} j" : $"{h / 24} j {h % 24} h" : $"{h} h";
    }

    void OnWarAlert(WarAlertMsg m)
    {
        var color = m.Level switch
        {
            WarAlertLevel.Good => new Color(0.65f, 1f, 0.7f),
            WarAlertLevel.Danger => new Color(1f, 0.5f, 0.45f),
            _ => new Color(1f, 0.8f, 0.45f),
        };
        ShowToast(m.Text, 10, color);
        // It stays in the conversation too.
        _chat.Add("Front", m.Text.StartsWith("Front : ") ? m.Text["Front : ".Length..] : m.Text, false, color);
        Sfx.Play(m.Level == WarAlertLevel.Good ? "altar_open" : "ui_error");
    }

    static bool IsObjectiveKind(EntityKind kind)
        => IsDefenseKind(kind)
            || kind
                is EntityKind.ChaosNode
                or EntityKind.ChaosSource
                or EntityKind.NestHeart
                or EntityKind.Wreck
                or EntityKind.Convoy;

    static bool IsDefenseKind(EntityKind kind)
        => kind
            is EntityKind.DefenseHeart
            or EntityKind.Tower
            or EntityKind.TowerSlot
            or EntityKind.RepairStation
            or EntityKind.RepairSlot;

    (int Id, EntityKind Kind, Vector2 At)? NearestBuildSlot()
    {
        // Only while hunting, with a mover and not downed.
        if (!InHunt || _client.Mover is null || _ownDiedAt is not null) return null;
        (int, EntityKind, Vector2)? best = null;
        // Reach in px. It shrinks to each closer slot, so the nearest wins, a tie keeps the first
        // one found, and a slot at exactly 35.2 is out.
        float range = BuildReach * Px;
        foreach (var slot in _buildSlots)
        {
            float d = slot.Pos.DistanceTo(_ownPx);
            if (d >= range) continue;
            range = d;
            best = slot;
        }
        return best;
    }

    /// <summary>
    /// The cost is shown only when the front is known and the cost is positive.
    /// </summary>
    string BuildLabel(EntityKind kind) => kind switch
    {
        EntityKind.Wreck => "Récupérer l'épave",
        EntityKind.RepairSlot => (_client.War?.RepairCost ?? 0) > 0
            ? $"Construire l'atelier de réparation ({_client.War!.RepairCost} matériaux)"
            : "Construire l'atelier de réparation",
        _ => (_client.War?.TowerCost ?? 0) > 0
            ? $"Construire une tour ({_client.War!.TowerCost} matériaux)"
            : "Construire une tour",
    };

    void Build()
    {
        if (_nearBuild is not { } near || Busy) return;
        Sfx.Play("ui_select");
        _client.Build(near.Id);
    }

    /// The bar goes above whatever is tallest; kinds without a bar get none.
    static float? ObjectiveBarOffset(EntityKind kind) => kind switch
    {
        EntityKind.ChaosSource => -44,
        EntityKind.DefenseHeart => -40,
        EntityKind.Tower => -46,
        EntityKind.TowerSlot or EntityKind.RepairStation or EntityKind.RepairSlot or EntityKind.Wreck => null,
        EntityKind.NestHeart => -26,
        _ => -30,
    };

    void DrawDefenseStructure(EntityKind kind, Vector2 p, int id, float hp)
    {
        // The id shifts the phase so structures do not pulse together. One beat takes about 2.4 s.
        float t = (float)_clock + id * 0.7f;
        float pulse = 0.5f + 0.5f * Mathf.Sin(t * 2.6f);
        // A hit flashes for 0.12 s.
        bool hurt = _hurtAt.TryGetValue(id, out var at) && _clock - at < 0.12;
        switch (kind)
        {
            case EntityKind.DefenseHeart:
            {
                // A crown on its pedestal, glowing while it stands; hurt or
                // nearly down it flashes red, and down it goes grey and cracked.
                var down = hp <= 0;
                float size = 22f;
                var color = down ? new Color(0.25f, 0.27f, 0.3f) : new Color(0.35f, 0.75f, 1f);
                var glow = down ? new Color(0.4f, 0.4f, .45f) : new Color(0.6f, 0.9f, 1f);
                // Below 0.3 a standing crown flashes red only near the top of each pulse.
                if (hurt || !down && hp < .3f && pulse > .8f) color = color.Lerp(new Color(1f, 0.4f, .35f), .5f);
                DrawCircle(p + new Vector2(0, 2), size * 0.9f, new Color(0, 0, 0, 0.35f));
                if (!down)
                {
                    var halo = glow; halo.A = 0.12f + 0.10f * pulse;
                    DrawCircle(p - new Vector2(0f, size * 0.6f), size * (1.1f + 0.15f * pulse), halo);
                }
                var tip = p - new Vector2(0, size * 1.7f);
                Vector2[] points = [p + new Vector2(-size * 0.4f, 0), p + new Vector2(-size * 0.7f, -size * 0.85f),
                    tip, p + new Vector2(size * 0.7f, -size * 0.85f), p + new Vector2(size * 0.4f, 0)];
                DrawColoredPolygon(points, color);
                var outline = glow; outline.A = down ? 0.5f : 0.6f + 0.4f * pulse;
                DrawPolyline([.. points, points[0]], outline, 1.5f);
                if (down) DrawPolyline([tip + new Vector2(-3, 8), p + new Vector2(2f, -size * .9f), p + new Vector2(-4, -size * .4f)],
                    new Color(0.1f, 0.1f, 0.12f), 2f);
                break;
            }
            case EntityKind.Tower:
            {
                var stone = new Color(0.45f, 0.42f, 0.4f);
                // Full health gives stone and zero gives dark brown, with hp clamped to 0..1.
                var tower = stone.Lerp(new Color(0.3f, 0.22f, 0.2f), 1f - Mathf.Clamp(hp, 0f, 1f));
                if (hurt) tower = tower.Lerp(Colors.White, 0.5f);
                DrawCircle(p + new Vector2(0, 2), 13f, new Color(0, 0, 0, 0.35f));
                // Body, crenellations and a lantern that follows the pace.
                DrawColoredPolygon([p + new Vector2(-10, 0), p + new Vector2(-7, -32), p + new Vector2(7, -32), p + new Vector2(10, 0)], tower);
                DrawRect(new Rect2(p + new Vector2(-10, -38), new Vector2(20, 6)), tower.Darkened(0.2f));
                // Three merlons, at −9, −3 and 3.
                for (int i = -9; i < 9; i += 6) DrawRect(new Rect2(p + new Vector2(i, -42), new Vector2(4, 4)), tower.Darkened(0.2f));
                DrawCircle(p - new Vector2(0, 26), 3.5f + pulse * 1f, new Color(1f, 0.8f, 0.4f, 0.7f + 0.3f * pulse));
                break;
            }
            case EntityKind.RepairStation:
            {
                // A wooden platform on its legs, a grey tent and a fire.
                DrawCircle(p + new Vector2(0, 2), 13f, new Color(0, 0, 0, 0.35f));
                DrawRect(new Rect2(p + new Vector2(-14, -12), new Vector2(28, 8)), new Color(0.5f, 0.34f, 0.2f));
                DrawRect(new Rect2(p + new Vector2(-12, -4), new Vector2(3, 6)), new Color(0.4f, 0.27f, 0.16f));
                DrawRect(new Rect2(p + new Vector2(9, -4), new Vector2(3, 6)), new Color(0.4f, 0.27f, 0.16f));
                DrawColoredPolygon([p + new Vector2(-6, -12), p + new Vector2(-8, -20), p + new Vector2(8, -20), p + new Vector2(6, -12)],
                    new Color(0.32f, 0.33f, 0.36f));
                DrawCircle(p + new Vector2(10, -22), 2f + pulse, new Color(1f, 0.6f, 0.2f, 0.8f));
                break;
            }
            default:
            {
                var building = _nearBuild is { } near && near.Id == id;
                // The workshop's slot is gold, every other slot pale blue; the
                // one in reach is drawn solid.
                var color = kind == EntityKind.RepairSlot
                    ? new Color(1.0f, 0.75f, 0.4f) : new Color(0.8f, 0.85f, 1f);
                // The slot in reach holds 0.85, and the others pulse between 0.4 and 0.55.
                color.A = building ? 0.85f : 0.4f + 0.15f * pulse;
                // Six 30° dashes, on every other twelfth of the circle.
                for (int i = 0; i < 12; i += 2) DrawArc(p, 11f, i * Mathf.Tau / 12, (i + 1) * Mathf.Tau / 12, 4, color, 1.5f);
                DrawLine(p + new Vector2(-3, 0), p + new Vector2(3, 0), color, 1.5f);
                DrawLine(p + new Vector2(0, -3), p + new Vector2(0, 3), color, 1.5f);
                break;
            }
        }
    }
}
