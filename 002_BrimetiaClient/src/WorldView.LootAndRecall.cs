using System;
using System.Collections.Generic;
using Godot;
using Brimetia.Shared;
using Brimetia.Shared.Net;

namespace Brimetia.Client;

public partial class WorldView : Node2D
{
    private void OnGroundLoot(GroundLootMsg m)
    {
        switch (m.Op)
        {
            case GroundLootOp.Added:
                // Le butin apparaît dans le monde : il rebondit.
                _lootBorn[m.Id] = _clock;
                Sfx.PlayAt(m.Rarity == "rare" ? "item_take_all" : "item_move", ToPx(m.Position));
                break;
            case GroundLootOp.Picked:
                _lootBorn.Remove(m.Id);
                switch (_lastPicked)
                {
                    // Only the item this client last asked for gets the floating name. Any other
                    // Picked just stops its bounce.
                    case (var id, var wasAt, var name, var rarity) when id == m.Id:
                        // L'objet qu'on vient de prendre : son nom flotte là où il était.
                        _floating.Add((ToPx(wasAt) + new Vector2(-10, -8), "+" + name, _clock,
                            RarityColor(rarity)));
                        Sfx.Play("item_take_all");
                        break;
                }

                break;
            case GroundLootOp.Gone:
                _lootBorn.Remove(m.Id);
                break;
            case GroundLootOp.Refused:
                // Le serveur a refusé le ramassage : l'objet est barré un instant.
                _lootRefused[m.Id] = _clock;
                Sfx.Play("ui_error");
                break;
        }
    }

    private void PickUp(GroundLootMsg g)
    {
        // Name, position and rarity are stored now, so Picked can float the name where the item was
        // after it leaves Ground.
        _lastPicked = (g.Id, g.Position,
            g.Quantity > 1 ? $"{g.Name} ×{g.Quantity}" : g.Name, g.Rarity);
        Sfx.Play("item_move"); // le geste est entendu ; le son qui suit dit ce qu'on emporte
        _client.PickUp(g.Id);
    }

    private void PickNearest()
    {
        switch (_nearestLoot)
        {
            // The item may have left Ground since the last update; then nothing is picked.
            case { } id when _client.Ground.TryGetValue(id, out var g):
                PickUp(g);
                break;
        }
    }

    /// Portée de ramassage annoncée par l'état du puits, sinon la portée par défaut.
    private float PickupRange => _client.Puits?.PickupRange ?? 2.5f;

    private bool HandleLootTap(InputEvent e)
    {
        if (_client.Ground.Count == 0 || !InHunt) return false;
        Vector2 screen;
        switch (e)
        {
            case InputEventScreenTouch { Pressed: true } t: screen = t.Position; break;
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } b
                when b.Device != -1:
                screen = b.Position;
                break;
            default: return false;
        }

        // Converts the screen position into world pixels so it can be compared with ToPx
        // positions.
        var world = GetCanvasTransform().AffineInverse() * screen;
        GroundLootMsg? hit = null;
        var best = LootTapRadius;
        foreach (var g in _client.Ground.Values)
        {
            var d = world.DistanceTo(ToPx(g.Position));
            // Strict comparison: an item exactly at LootTapRadius is not hit.
            if (d < best) { best = d; hit = g; }
        }

        if (hit is not { } target) return false;
        // Hors de portée : l'avatar ne marche pas jusqu'à l'objet, on le signale.
        if (_ownPx.DistanceTo(ToPx(target.Position)) > (PickupRange + 0.5f) * Px)
        {
            _floating.Add((ToPx(target.Position) + new Vector2(-12, -10), "trop loin",
                _clock, new Color(1f, 0.6f, 0.5f)));
            Sfx.Play("ui_error");
            return true;
        }

        PickUp(target);
        return true;
    }

    private void UpdatePuitsHud()
    {
        if (_client.Puits is { } ps)
        {
            // L'escalier est repéré dès qu'il passe à l'écran ; chaque nouvel
            // étage repart de zéro.
            if (_stairsSeen.Floor != ps.Floor) _stairsSeen = (ps.Floor, false);
            var screen = GetViewport().GetCanvasTransform().AffineInverse() * GetViewportRect();
            if (!_stairsSeen.Seen && screen.HasPoint(ToPx(ps.Stairs))) _stairsSeen = (ps.Floor, true);
            // Escalier refermé : on referme aussi le panneau d'atterrissage.
            if (!ps.StairsOpen && _landing is not null) { _landing.QueueFree(); _landing = null; }
        }

        // Cleared every update so a stale id never keeps its ring or its pickup.
        _nearestLoot = null;
        GroundLootMsg? near = null;
        if (InHunt && _client.Ground.Count > 0 && _ownDiedAt is null)
        {
            var best = (PickupRange + 0.3f) * Px;
            foreach (var g in _client.Ground.Values)
            {
                var d = _ownPx.DistanceTo(ToPx(g.Position));
                // The limit shrinks to each match, so the closest item in range wins. On equal
                // distance, the later item wins.
                if (d <= best) { best = d; near = g; }
            }
        }

        _nearestLoot = near?.Id;

        // The button hides while Busy, but _nearestLoot stays set, so the glow ring still shows.
        _pickupButton.Visible = near is not null && !Busy;
        if (near is null) return;
        var what = near.Quantity > 1 ? $"{near.Name} ×{near.Quantity}" : near.Name;
        // Au clavier, le libellé nomme la touche ; au tactile, le geste suffit.
        _pickupButton.Text = _isTouch ? $"Ramasser · {what}" : $"Ramasser · {what} (Espace)";
        var vp = _huntHud.Size;
        _pickupButton.Size = new Vector2(Math.Max(220, _pickupButton.GetMinimumSize().X), 56);
        // Centré en bas du HUD, plus haut au tactile.
        _pickupButton.Position = new Vector2((vp.X - _pickupButton.Size.X) / 2,
            vp.Y - (_isTouch ? 150 : 110));
    }

    private void DrawGroundLoot()
    {
        // L'escalier d'abord (le butin se dessine par-dessus), puis les objets au sol.
        if (_client.Puits is { } ps) DrawStairs(ToPx(ps.Stairs), ps.StairsOpen);

        foreach (var g in _client.Ground.Values)
        {
            var p = ToPx(g.Position);
            float bounce = 0f;
            if (_lootBorn.TryGetValue(g.Id, out var born) && _clock - born < LootBounce)
            {
                var f = (float)((_clock - born) / LootBounce); // 0→1
                // Sine arch damped by up to half toward the end. At f = 0.5 the lift is 10 × 1 ×
                // 0.75 = 7.5 px, and it falls back to 0 at f = 1.
                bounce = 10 * Mathf.Sin(f * Mathf.Pi) * (1 - f * 0.5f);
            }

            // Une flottaison lente continue, même au repos.
            bounce += 1.2f * Mathf.Sin((float)_clock * 3f + g.Id);
            // L'ombre d'abord, puis l'objet qui flotte au-dessus.
            DrawCircle(p + new Vector2(0, 3), 5f, new Color(0, 0, 0, 0.35f));
            var icon = p - new Vector2(0, bounce + 4);
            if (LootIcon(g.Item) is { } tex)
            {
                var side = 14;
                var half = new Vector2(side, side) / 2;
                DrawTextureRect(tex, new Rect2(icon - half, new Vector2(side, side)),
                    tile: false);
            }
            else
                DrawCircle(icon, 5f, RarityColor(g.Rarity));

            // Les empilables affichent leur quantité.
            if (g.Quantity > 1)
                DrawString(ThemeDB.FallbackFont, icon + new Vector2(4, 8), $"{g.Quantity}",
                    fontSize: 7, modulate: Colors.White);
            // Lueur de refus : le serveur n'a pas voulu — l'objet barré.
            if (_lootRefused.TryGetValue(g.Id, out var refusedAt) && _clock - refusedAt < 1.6)
            {
                var x = new Color(1f, 0.25f, 0.2f, 0.9f);
                DrawLine(icon + new Vector2(-6, -6), icon + new Vector2(6, 6), x, 2f);
                DrawLine(icon + new Vector2(-6, 6), icon + new Vector2(6, -6), x, 2f);
            }
        }
    }

    private void DrawStairs(Vector2 p, bool open)
    {
        var r = new Rect2(p - new Vector2(Px, Px), new Vector2(32, 32));
        DrawRect(r, new Color(0.08f, 0.07f, 0.1f, 0.95f));
        for (var n = 0; n < 4; n++) // marches : elles rétrécissent vers le bas
        {
            // Steps sit 5, 12, 19 and 26 px down, inset 3, 5.5, 8 and 10.5 px from each side.
            var y = r.Position.Y + 5 + n * 7;
            var inset = 3 + n * 2.5f;
            DrawLine(new Vector2(r.Position.X + inset, y), new Vector2(r.End.X - inset, y),
                new Color(0.45f, 0.42f, 0.5f, open ? 0.9f : 0.5f), 2f);
        }

        // Scellé : un voile gris.
        if (!open) DrawRect(r, new Color(0.5f, 0.5f, 0.52f, 0.35f));
        DrawRect(r, open ? new Color(1f, 0.82f, 0.45f) : new Color(0.35f, 0.33f, 0.45f), false, 1.5f);
    }

    /// L'éclat des objets au sol, à la couleur de leur rareté, qui pulse ; l'objet
    /// le plus proche reçoit un anneau. L'escalier ouvert rayonne, et les objets
    /// rares ou l'escalier repéré hors de l'écran ont une flèche de bord.
    private void DrawLootGlow(CanvasItem c)
    {
        if (!InHunt) return;
        // Oscillates between 0 and 1 about 0.64 times per second.
        float pulse = 0.5f + 0.5f * Mathf.Sin((float)_clock * 4f);
        foreach (var g in _client.Ground.Values)
        {
            var col = RarityColor(g.Rarity);
            var l = ToPx(g.Position) - new Vector2(0, 4);
            var r = g.Rarity == "rare" ? 12f : 9f;
            c.DrawCircle(l, r, new Color(col, 0.1f + 0.06f * pulse));
            c.DrawCircle(l, r * 0.55f, new Color(col, 0.14f + 0.08f * pulse));
            if (g.Id == _nearestLoot)
                c.DrawArc(l, 11f, 0, Mathf.Tau, 24, new Color(col, 0.7f), 1.2f);
        }

        // Escalier ouvert : un halo doré qui pulse.
        if (_client.Puits is { StairsOpen: true } ps)
        {
            var l = ToPx(ps.Stairs);
            c.DrawCircle(l, 26f + 4f * pulse, new Color(1f, 0.8f, 0.4f, 0.1f));
            c.DrawArc(l, 20f + 3f * pulse, 0, Mathf.Tau, 40,
                new Color(1f, 0.85f, 0.45f, 0.6f), 1.5f);
        }

        // Hors champ : chaque objet rare et l'escalier déjà repéré ont une
        // flèche au bord de l'écran, à leur couleur.
        var view = GetViewport().GetCanvasTransform().AffineInverse()
            * GetViewportRect();
        var inner = view.Grow(-14f);
        void Arrow(Vector2 target, Color col)
        {
            // This also guarantees target differs from the view centre, so the direction
            // normalized below is never zero.
            if (view.HasPoint(target)) return; // déjà à l'écran : pas de flèche
            var from = view.GetCenter();
            var dir = (target - from).Normalized();
            // Distance along dir to the inner edge it heads for, per axis. A zero component gives
            // MaxValue, so that axis never wins and the division by zero is avoided.
            float tx = dir.X == 0 ? float.MaxValue : (dir.X > 0
                ? inner.End.X - from.X : inner.Position.X - from.X) / dir.X;
            float ty = dir.Y == 0 ? float.MaxValue : (dir.Y > 0
                ? inner.End.Y - from.Y : inner.Position.Y - from.Y) / dir.Y;
            // The smaller distance is the first edge the ray meets, so the tip lands on the inner
            // rectangle, 14 px inside the view.
            Vector2 tip = from + dir * Mathf.Min(tx, ty);
            var perp = new Vector2(-dir.Y, dir.X);
            c.DrawColoredPolygon(new[]
            {
                tip + dir * 6f,
                tip - dir * 4f + perp * 5f,
                tip - dir * 4f - perp * 5f,
            }, new Color(col, 0.75f + 0.25f * pulse));
        }

        foreach (var g in _client.Ground.Values)
        {
            if (g.Rarity == "rare") Arrow(ToPx(g.Position), RarityColor("rare"));
        }

        // The arrow shows only on the floor where the stairs were sighted.
        if (_client.Puits is { } puits && _stairsSeen.Seen &&
            _stairsSeen.Floor == puits.Floor)
            Arrow(ToPx(puits.Stairs), puits.StairsOpen
                ? new Color(1f, 0.85f, 0.45f) : new Color(0.6f, 0.6f, 0.62f));
    }

    private void OnPuitsLanding(PuitsLandingMsg m)
    {
        // Only one landing panel exists at a time.
        _landing?.QueueFree();
        Sfx.Play("stairs");
        // Without a puits state, the floor count falls back to the announced next floor.
        _landing = new PuitsLandingPanel(m, _client.Puits?.Floors ?? m.NextFloor) { Theme = _theme };
        _landing.Decided += d => _client.DecidePuits(d);
        _landing.Inventory += OpenInventory; // avant de poser son gain
        // Clears the field when the panel leaves the tree, so later checks never touch a freed
        // node; a replaced panel leaves its successor in place.
        var landing = _landing;
        landing.TreeExited += () => { if (_landing == landing) _landing = null; };
        _hudRoot.AddChild(_landing);
    }

    // --- le Retour : départ et arrivée -----------------

    private void BuildRecall()
    {
        _recallGlow = new FxNode { ZIndex = 3, Drawer = DrawRecallGlow,
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add } };
        AddChild(_recallGlow);
        _recallFloodMaterial = new ShaderMaterial
        {
            Shader = new Shader { Code = FloodShader },
        };
        _recallFloodMaterial.SetShaderParameter("cell", FloodCell);
        _recallFloodMaterial.SetShaderParameter("edge_col", new Vector3(0.3f, 0.58f, 1f));
        _recallFloodMaterial.SetShaderParameter("core_col", new Vector3(0.84f, 0.94f, 1f));
        _recallFloodMaterial.SetShaderParameter("rim_col", new Vector3(0.62f, 0.86f, 1f));
        // La vague du Retour, dessinée par le shader autour de l'avatar.
        _recallFlood = new FxNode { ZIndex = 3, Drawer = DrawRecallFlood,
            Material = _recallFloodMaterial, Visible = false };
        AddChild(_recallFlood);
        // La barre de progression.
        _recallBar = new FxControl { MouseFilter = Control.MouseFilterEnum.Ignore, Drawer = DrawRecallBar };
        _recallBar.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _hudRoot.AddChild(_recallBar);
        _hudRoot.MoveChild(_recallBar, 1);
    }

    private void ResetRecall()
    {
        _recallAt = _recallArrivedAt = _recallDoneAt = _recallCancelAt = null;
        _recallLanding = false;
        if (_recallFlood is not null) _recallFlood.Visible = false;
        _recallGlow?.QueueRedraw();
        _recallBar?.QueueRedraw();
    }

    private void OnRecallState(RecallStateMsg m)
    {
        switch (m.Phase)
        {
            case RecallPhase.Started:
                ResetRecall();
                _recallAt = _clock;
                // The floor of 0.3 s keeps the division in RecallProgress and the growth window
                // away from zero or negative durations.
                _recallSeconds = Math.Max(0.3, m.Seconds);
                _recallFloodSounded = false;
                Sfx.Play("altar_open");
                break;
            case RecallPhase.Interrupted:
                // Ignored with no chant, after the seal closed, or while already dissipating. A
                // second cancel would re-freeze progress and restart the dissipation.
                if (_recallAt is null || _recallDoneAt is not null || _recallCancelAt is not null) return;
                // Elle se dissipe sur place.
                _recallCancelProgress = RecallProgress();
                _recallCancelRadius = RecallRadius();
                _recallCancelAt = _clock;
                Sfx.Play("ui_error");
                break;
            case RecallPhase.Done:
                // Done can arrive without Started. This invents a finished one-second chant so
                // that UpdateRecall, which returns early on a null _recallAt, still plays the
                // flood and arrival.
                if (_recallAt is null) { _recallAt = _clock - 1; _recallSeconds = 1; }
                // A completed seal overrides any dissipation in progress.
                _recallCancelAt = null;
                _recallDoneAt = _clock;
                _recallFlood!.Visible = true;
                Sfx.Play("portal"); // le sceau se ferme
                break;
        }
    }

    /// Au Welcome qui suit un Retour accompli, hors chasse : l'arrivée se joue ;
    /// sinon tout est remis à zéro.
    private bool RecallLanding(WelcomeMsg w)
    {
        // Only the first qualifying Welcome plays the arrival. The null check on _recallArrivedAt
        // keeps it from replaying.
        if (_recallDoneAt is not null && !w.InHunt && _recallArrivedAt is null)
        {
            _recallLanding = true;
            _toastUntil = 0; // pas de toast : l'arrivée se suffit
            return true;
        }

        ResetRecall();
        return false;
    }

    /// Avancement du chant, de 0 à 1 ; 1 une fois le sceau fermé, figé à l'annulation.
    private float RecallProgress()
    {
        if (_recallAt is not { } at) return 0;
        if (_recallDoneAt is not null) return 1;
        if (_recallCancelAt is { } cancelAt) return _recallCancelProgress;
        return (float)Math.Clamp((_clock - at) / _recallSeconds, 0, 1);
    }

    /// Le rayon de la vague : elle naît en fin de chant (croissance cubique),
    /// couvre l'écran au sceau, et se résorbe à l'annulation.
    private float RecallRadius()
    {
        if (_recallAt is not { } at) return 0;
        float rFull = CoverRadius(_ownPx);
        if (_recallDoneAt is not null) return rFull;
        if (_recallCancelAt is { } cancelAt)
            return _recallCancelRadius * (1 - (float)SmoothStep(0, 0.3, _clock - cancelAt));
        // The wave grows only during the last part of the chant, at most 0.8 s and at most half
        // the chant. For a 3 s chant it grows from 2.2 s to 3.0 s. At 2.6 s, f = 0.5 and the
        // radius is 1/8 of full.
        double growth = Math.Min(RecallFloodLead, _recallSeconds * 0.5);
        double f = Math.Clamp((_clock - at - (_recallSeconds - growth)) / growth, 0, 1);
        return (float)(rFull * f * f * f);
    }

    private void UpdateRecall()
    {
        if (_recallAt is not { } at) return;
        if (_recallLanding && _recallArrivedAt is null)
        {
            _recallArrivedAt = _clock;
            Sfx.Play("incarnate");
        }
        // If no Welcome lands the recall within RecallDoneTimeout, the arrival plays anyway so the
        // effect always ends.
        if (_recallDoneAt is { } done && !_recallLanding && _clock - done > RecallDoneTimeout)
        { _recallLanding = true; _recallArrivedAt = _clock; }
        // Fin : annulation dissipée ou arrivée jouée.
        bool spent = _recallCancelAt is { } cancelAt && _clock - cancelAt > 0.6
            || _recallArrivedAt is { } arrived && _clock - arrived > 1.8;
        if (spent) { ResetRecall(); return; }

        // Same formula as in RecallRadius, so the sound fires exactly when the wave starts
        // growing. Keep the two in step.
        double growAt = Math.Min(RecallFloodLead, _recallSeconds * 0.5);
        if (!_recallFloodSounded && _recallCancelAt is null && _clock - at >= _recallSeconds - growAt)
        { _recallFloodSounded = true; Sfx.Play("incarnate"); }

        float radius = RecallRadius();
        // Below half a pixel the flood is hidden rather than drawn.
        _recallFlood!.Visible = radius > 0.5f;
        _recallFloodMaterial!.SetShaderParameter("center", _ownPx + new Vector2(0, -6));
        _recallFloodMaterial.SetShaderParameter("radius", radius);
        // La vague s'efface après l'arrivée.
        _recallFloodMaterial.SetShaderParameter("fade",
            _recallArrivedAt is { } a ? 1 - (float)Math.Clamp((_clock - a) / RecallArrivalFade, 0, 1) : 1f);
        _recallFloodMaterial.SetShaderParameter("time", (float)(_clock - at));
        _recallFlood.QueueRedraw();
        _recallGlow!.QueueRedraw();
        _recallBar!.QueueRedraw();
    }

    /// La vague : un rectangle qui couvre la vue ; le shader fait le reste.
    private void DrawRecallFlood(CanvasItem c)
    {
        if (_recallAt is null) return;
        var viewSize = GetViewportRect().Size / _camera.Zoom;
        // Spans one view size on each side of the camera position, so the shader has the whole
        // view to cover.
        c.DrawRect(new Rect2(_camera.Position - viewSize, viewSize * 2), Colors.White);
    }

    /// La barre du Retour, en bas de l'écran : bleue pendant le chant, rouge
    /// quand il se dissipe ; plus rien une fois l'arrivée jouée.
    private void DrawRecallBar(Control c)
    {
        if (_recallAt is null || _recallArrivedAt is not null) return;
        // A cancelled chant fades out over the same 0.6 s that UpdateRecall waits before the reset.
        float fade = _recallCancelAt is { } fadeAt
            ? 1 - (float)Math.Clamp((_clock - fadeAt) / 0.6, 0, 1) : 1f;
        var bar = new Rect2((c.Size.X - 260) / 2, c.Size.Y - 190, 260, 12);
        c.DrawRect(bar.Grow(2), new Color(0, 0, 0, 0.6f * fade));
        c.DrawRect(bar with { Size = new Vector2(bar.Size.X * RecallProgress(), bar.Size.Y) },
            (_recallCancelAt is null ? RecallBlue : RecallRed) with { A = fade });
        c.DrawString(ThemeDB.FallbackFont, bar.Position + new Vector2(0, -6), "Retour",
            HorizontalAlignment.Center, bar.Size.X, 16, RecallPale with { A = fade });
    }

    /// La lueur du Retour : au départ, halo du cœur, anneau de progression aux
    /// pieds, poudres qui affluent vers l'avatar et rayon en fin de chant ;
    /// à l'arrivée, voir DrawRecallArrival.
    private void DrawRecallGlow(CanvasItem c)
    {
        if (_recallAt is not { } t0) return;
        var feet = _ownPx + new Vector2(0, 4);
        var heart = _ownPx + new Vector2(0, -6); // à hauteur de poitrine
        if (_recallArrivedAt is { } arrived)
        {
            DrawRecallArrival(c, feet, heart, _clock - arrived);
            return;
        }

        float p = RecallProgress();
        float fade = _recallCancelAt is { } fadeAt
            ? 1 - (float)Math.Clamp((_clock - fadeAt) / 0.3, 0, 1) : 1f;
        if (fade <= 0) return;
        double elapsed = _clock - t0;
        // The flicker speeds up from 6 to 14 rad/s as the chant progresses.
        float flicker = (float)(0.5 + 0.5 * Math.Sin(elapsed * (6 + 8 * p)));

        c.DrawCircle(heart, 7f + 5f * p + 1.5f * flicker, RecallBlue * ((0.12f + 0.3f * p + 0.08f * flicker) * fade));
        c.DrawArc(feet, 13f, 0, Mathf.Tau, 48, RecallDeep * (0.5f * fade), 2f);
        if (p > 0) c.DrawArc(feet, 13f, -Mathf.Pi / 2,
            -Mathf.Pi / 2 + Mathf.Tau * p, 48, RecallBlue * fade, 2f);
        // Les poudres affluent DES BORDS VERS SOI.
        {
            // Particle count grows from 6 to 24 with progress.
            int count = 6 + (int)(18 * p);
            for (int i = 0; i < count; i++)
            {
                double period = 0.9 + 0.35 * Hash01(i, 1);
                // Each particle loops through life 0..1 with its own period and offset, so
                // particles never move in sync.
                double life = (elapsed + period * Hash01(i, 2)) % period / period;
                float ang = Mathf.Tau * (float)Hash01(i, 3) + (float)life * 2.2f;
                // The distance shrinks from 29 to 3 px as life goes 0 to 1, so particles move
                // inward.
                float dist = (float)((1 - life) * 26 + 3);
                var q = heart + new Vector2(Mathf.Cos(ang) * dist,
                    Mathf.Sin(ang) * dist * 0.55f + (float)(14 * (1 - life)) - 4);
                // Brightness is quantized to quarter steps and position to a 2 px grid.
                float lum = Mathf.Snapped((float)Math.Sin(life * Math.PI), 0.25f) * fade * (0.5f + 0.5f * p);
                var pp = q.Snapped(new Vector2(2, 2));
                c.DrawRect(new Rect2(pp, new Vector2(2, 2)),
                    (i % 3 == 0 ? RecallPale : RecallBlue) * lum);
            }
        }

        // Le rayon monte du cœur en fin de chant.
        double growth = Math.Min(RecallFloodLead, _recallSeconds * 0.5);
        // The ray starts 0.3 s before the wave and reaches full strength at the end of the chant.
        // For a 3 s chant it ramps from 1.9 s to 3.0 s.
        float ray = (float)Math.Clamp((elapsed - (_recallSeconds - growth - 0.3)) / (growth + 0.3), 0, 1) * fade;
        if (ray > 0)
        {
            float w = 2f + 6f * ray;
            c.DrawRect(new Rect2(heart.X - w / 2, heart.Y - 140, w, 150),
                RecallBlue * (0.55f * ray));
            c.DrawRect(new Rect2(heart.X - 1, heart.Y - 140, 2, 150),
                RecallPale * (0.6f * ray));
        }
    }

    /// L'arrivée : un rayon qui s'amincit, deux anneaux qui s'élargissent aux
    /// pieds, et des poudres qui montent et s'éteignent.
    private void DrawRecallArrival(CanvasItem c, Vector2 feet, Vector2 heart, double age)
    {
        if (age < 1.1)
        {
            float f = (float)(age / 1.1);
            float w = 12 * (1 - f) + 1;
            c.DrawRect(new Rect2(heart.X - w / 2, heart.Y - 160,
                    w, 170), RecallBlue * (0.75f * (1 - f)));
            c.DrawRect(new Rect2(heart.X - 1, heart.Y - 160, 2,
                    170), RecallPale * (1 - f));
            c.DrawCircle(heart, 10 + 6 * f,
                RecallPale * (0.45f * (1 - f)));
        }
        for (int k = 0; k < 2; k++)
        {
            // Two rings start at 0.3 s and 0.5 s, each spanning 0.7 s. The first widens to 6
            // Px with width 4, the second to 4 Px with width 2.
            double g = (age - 0.3 - k * 0.2) / 0.7;
            if (g < 0 || g > 1) continue;
            // Cubic ease-out: fast at first, settling at the end.
            double eased = 1 - Math.Pow(1 - g, 3);
            c.DrawArc(feet, (float)(eased * (6 - 2 * k) * Px), 0, Mathf.Tau, 64,
                RecallBlue * (float)(1 - g), 2f * (2 - k));
        }
        // Les poudres montent du cœur et s'éteignent.
        for (int i = 0; i < 28; i++)
        {
            // Lifetimes range from 0.9 to 1.7 s.
            var life = 0.9f + 0.8f * (float)Hash01(i, 4);
            if (age > life) continue;
            float ang = (float)(Hash01(i, 5) * 36 - 18);
            float drop = (float)(-18 - 34 * Hash01(i, 6));
            var q = heart + new Vector2((float)(Hash01(i, 7) * 2 - 1) * 8, (float)(Hash01(i, 8) * 2 - 1) * 9 - 3);
            float lum = Mathf.Snapped(1 - (float)age / life, 0.25f);
            var pp = (q + new Vector2(ang * (float)age, drop * (float)age)).Snapped(new Vector2(2, 2));
            c.DrawRect(new Rect2(pp, new Vector2(2, 2)), (i % 3 == 0 ? RecallPale : RecallBlue) * lum);
        }
    }

    /// Hash 0..1 stable par (index, sel) : vie et rythme propres à chaque
    /// particule, sans état client.
    private static double Hash01(int i, int salt)
    {
        unchecked
        {
            // Multiply-xor integer hash; unchecked lets the products wrap instead of throwing. The
            // unsigned shifts keep sign bits from smearing into the mix.
            int h = i * 73856093 ^ salt * 19349663;
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            h = h ^ (int)((uint)h >> 15);
            // Keeps the low 24 bits and divides by 2^24, so the result lies in [0, 1) and never
            // reaches 1. The largest mask value, 16777215, gives about 0.99999994.
            return (h & 0xFFFFFF) / 16777216.0;
        }
    }

    // --- le changement de palier -------

    /// La cérémonie est en cours (au plus une seconde après l'ouverture du panneau).
    private bool StageActive => _stageAt is { } t && !(_stagePanelAt is { } p && _clock - p >= 1)
                                                 && _clock - t < _stageSeconds + 6;

    private void BuildStageTransition()
    {
        _stageGlow = new FxNode { ZIndex = 3, Drawer = DrawStageGlow,
            Material = new CanvasItemMaterial
                { BlendMode = CanvasItemMaterial.BlendModeEnum.Add } };
        AddChild(_stageGlow);
        // A separate ShaderMaterial from the recall flood, so their parameters don't overwrite
        // each other.
        _floodMaterial = new ShaderMaterial
        {
            Shader = new Shader { Code = FloodShader },
        };
        _floodMaterial.SetShaderParameter("cell", FloodCell);
        _stageFlood = new FxNode { ZIndex = 3, Drawer = DrawStageFlood,
            Material = _floodMaterial, Visible = false };
        AddChild(_stageFlood);
    }

    private void ResetStageTransition()
    {
        _stageAt = _stagePanelAt = null;
        _dissipated.Clear();
        _ghosts.Clear();
        if (_stageFlood is not null) _stageFlood.Visible = false;
        // Restores the normal camera zoom.
        if (_camera is not null) _camera.Zoom = new Vector2(Zoom, Zoom);
    }
}
