/*
 * Draws an objective marker at point p on the 2D canvas. Defense kinds and convoys go to their own
 * routines; every other kind is drawn as a pulsing hull with shadow, aura, outline and glowing
 * core. The pulse is a sine of the shared _clock offset by id, and a hit stored in _hurtAt briefly
 * tints the body toward white.
 */
using Brimetia.Shared.Net;
using Godot;
using Color = Godot.Color;

namespace Brimetia.Client;

public partial class WorldView : Node2D
{
    private void DrawObjective(EntityKind kind, Vector2 p, int id, float hp)
    {
        if (IsDefenseKind(kind)) { DrawDefenseStructure(kind, p, id, hp); return; }
        if (kind == EntityKind.Convoy) { DrawConvoy(kind, p, id); return; }
        var ship = kind == EntityKind.ChaosSource;
        // The id offset gives each entity its own pulse phase.
        float phase = (float)_clock + id * 0.7f;
        // glow stays in 0..1; ChaosSource pulses at 2.4 rad/s, others at 3.2.
        float glow  = 0.5f + 0.5f * Mathf.Sin(phase * (ship ? 2.4f : 3.2f));
        float r = ship ? 30f : 18f;
        var body  = ship ? new Color(0.75f, 0.12f, 0.15f) : new Color(0.55f, 0.25f, 0.9f);
        var lit   = ship ? new Color(1f, 0.25f, 0.2f)     : new Color(0.75f, 0.45f, 1f);
        // hit flash (white-hot)
        if (_hurtAt.TryGetValue(id, out var ht) && (_clock - ht) < 0.12)
            body = body.Lerp(Colors.White, 0.7f);

        DrawCircle(p + new Vector2(0, 2), r * 0.9f, new Color(0, 0, 0, 0.35f)); // contact shadow
        var aura = p - new Vector2(0, r * 0.5f);
        // The aura grows from 1.1r to 1.25r and its alpha from 0.12 to 0.22 as glow rises.
        DrawCircle(aura, r * (1.1f + 0.15f * glow), lit with { A = 0.12f + 0.10f * glow });

        var top = p - new Vector2(0, r * 1.6f);
        // ChaosSource gets a seven-point hull, others five points, both peaking 1.6r above p.
        Vector2[] hull = ship
            ? new[] { p + new Vector2(-r*.8f,0), p + new Vector2(-r,-r*.9f), top + new Vector2(-r*.3f, r*.2f), top,
                      top + new Vector2(r*.35f, r*.25f), p + new Vector2(r,-r*.8f), p + new Vector2(r*.75f,0) }
            : new[] { p + new Vector2(-r*.45f,0), p + new Vector2(-r*.6f,-r*.9f), top,
                      p + new Vector2(r*.6f,-r*.9f), p + new Vector2(r*.45f,0) };
        DrawColoredPolygon(hull, body);
        // Repeating hull[0] at the end closes the outline.
        DrawPolyline([.. hull, hull[0]], lit with { A = 0.6f + 0.4f * glow }, 1.5f);
        // The core radius swings between 0.8 and 1.2 of its base with glow.
        DrawCircle(p - new Vector2(0, r * 0.7f), r * (ship ? 0.28f : 0.2f) * (0.8f + 0.4f * glow), lit);
    }
}
