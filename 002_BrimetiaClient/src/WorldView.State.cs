/*
 * Holds the client-side visual state of a Godot 2D world view and two procedural draw helpers.
 * Most collections are keyed by entity id and store times on the same scale as _clock, so draw
 * code can compare them with _clock to time flashes, fades and animations. The constructor only
 * keeps the game client and theme. DrawConvoy and DrawLandmark draw from Godot primitives at a
 * given point, with no sprite sheets, and are meant to be called from drawing code every frame.
 */
using System.Collections.Generic;
using Brimetia.Shared;
using Brimetia.Shared.Client;
using Brimetia.Shared.Net;
using Godot;

namespace Brimetia.Client;

public partial class WorldView : Node2D
{
    public event System.Action? LogoutRequested;

    private readonly List<Button> _inventoryButtons = [];

    // World-anchored speech: entity id -> (line, shout, end time).
    private double _fadeFrom = -10;
    private readonly Dictionary<int, (string Line, bool Shout, double Until)> _bubbles = [];

    private readonly Queue<string> _route = new();

    private readonly List<SupportButton> _activeButtons = [];
    private readonly List<(Vector2 At, float Radius, double Born)> _bursts = [];
    /// <summary>
    /// Exactly four slots, each null until something assigns a button to it.
    /// </summary>
    private readonly Button[] _priorityButtons = new Button[4];
    private readonly List<(Vector2 At, string Text, double Born, Color Color)> _floating = [];
    private readonly List<EntityState> _frame = [];

    private readonly Dictionary<EntityKind, (SpriteSheet Idle, SpriteSheet Walk)> _bodyLooks = [];
    private readonly Dictionary<EntityKind, SpriteSheet> _familyWalk = [];
    private readonly Dictionary<int, Vector2> _telegraphs = [];

    private readonly HashSet<int> _zoneTelegraphs = [];

    private readonly Dictionary<int, double> _guarded = [];

    private readonly List<(int Id, double Born, bool Regen)> _heals = [];

    private readonly Dictionary<EntityKind, (SpriteSheet Hurt, SpriteSheet Die)> _hurtDie = [];
    private readonly Dictionary<int, double> _hurtAt = [];

    private readonly Dictionary<int, (EntityKind Kind, Vector2 Pos, Vector2 Facing)> _lastSeen = [];
    private readonly List<(EntityKind Kind, Vector2 Pos, Vector2 Facing, double Born, float Speed)> _dying = [];
    private readonly Dictionary<int, (Vector2 Facing, double Until)> _attackFacing = [];
    /// <summary>
    /// Starts at (1, 1), so the facing is non-zero before anything else assigns it.
    /// </summary>
    private Vector2 _ownFacing = new Vector2(1, 1);

    private readonly Dictionary<int, (Vector2 LastPos, Vector2 Facing, double MovedAt)> _motion = [];

    private readonly Dictionary<int, double> _spawnedAt = [];

    // One-shot animations at a fixed world point.
    private readonly List<(FxSheet Sheet, int From, int To, float FrameSeconds, Vector2 Pos, double Born, Color Tint, float Scale)> _effects = [];

    private readonly Dictionary<string, Texture2D> _lootIcons = [];
    private readonly Dictionary<int, double> _lootBorn = [];
    private readonly Dictionary<int, double> _lootRefused = [];
    private readonly HashSet<int> _dissipated = [];

    private readonly List<StageGhost> _ghosts = [];
    private readonly List<(int Id, EntityKind Kind, Vector2 Pos)> _buildSlots = [];

    /// <summary>
    /// Only stores the two dependencies; no child nodes are created here.
    /// </summary>
    public WorldView(GameClient client, Theme theme)
    {
        _client = client;
        _theme = theme;
    }

    private void DrawConvoy(EntityKind kind, Vector2 p, int id)
    {
        // Each id shifts the clock by half a second, so different entities' smoke stays out of
        // step; id 2 runs one second ahead of id 0.
        float t = (float)_clock + id * 0.5f;
        // An entity counts as hurt for 0.12 s after the time stored in _hurtAt; a hit at clock
        // 5.00 stays tinted until 5.12.
        bool hurt = _hurtAt.TryGetValue(id, out double h) && _clock - h < 0.12;
        DrawCircle(p + new Vector2(0, 3), 12, new Color(0, 0, 0, 0.3f));
        // Only the Convoy branch uses the hurt tint, and it returns early, so the build ring at
        // the end is drawn only for other kinds.
        if (kind == EntityKind.Convoy)
        {
            Color wood = hurt ? new Color(1f, 0.7f, 0.6f) : new Color(0.5f, 0.34f, 0.2f);
            DrawRect(new Rect2(p + new Vector2(-13, -14), new Vector2(26, 12)), wood);
            DrawRect(new Rect2(p + new Vector2(-13, -14), new Vector2(26, 3)), wood.Darkened(0.3f));
            DrawCircle(p + new Vector2(0, -15), 7, new Color(0.65f, 0.62f, 0.55f));
            DrawCircle(p + new Vector2(-8, -1), 3.5f, new Color(0.2f, 0.2f, 0.22f));
            DrawCircle(p + new Vector2(8, -1), 3.5f, new Color(0.2f, 0.2f, 0.22f));
            return;
        }
        else
        {
            DrawColoredPolygon([
                p + new Vector2(-12, 0), p + new Vector2(-6, -12), p + new Vector2(14, -6), p + new Vector2(10, 2)],
                new Color(0.3f, 0.22f, 0.15f));
            DrawCircle(p + new Vector2(-10, 2), 3.5f, new Color(0.18f, 0.18f, 0.2f));
            // The three puffs start a third of a cycle apart, and each repeats every 1 / 0.6 ≈
            // 1.67 s.
            for (int i = 0; i < 3; i++)
            {
                float f = Mathf.PosMod(t * 0.6f + i / 3f, 1);
                // As its phase runs from 0 to 1, a puff rises by 22 px, grows from radius
                // 3 to 7 and fades from alpha 0.5 to 0. At phase 0.5 it is radius 5 and alpha
                // 0.25.
                DrawCircle(p + new Vector2(2 + 4 * Mathf.Sin(t + i), -14 - 22f * f), 3 + 4 * f,
                    new(0.35f, 0.35f, 0.38f, 0.5f * (1 - f)));
            }
        }
        // Draws a highlight ring when this entity is the current nearby build target, matched by
        // id.
        if (_nearBuild is { } n && n.Id == id)
            DrawArc(p, Px, 0, Mathf.Tau, 24, new Color(1f, 0.85f, 0.5f, 0.8f), 1.5f);
    }

    /// <summary>
    /// Draws a small stone marker whose top light pulses between alpha 0.1 and 0.8. With a rate of
    /// 2.7 per unit of t, one pulse lasts 2π / 2.7 ≈ 2.33 units.
    /// </summary>
    private void DrawLandmark(Vector2 p, float t)
    {
        DrawCircle(p + new Vector2(0, 4), 7.2f, new Color(0, 0, 0, 0.3f));
        DrawRect(new Rect2(p.X - 4, p.Y - 12, 8, 14), new Color(0.55f, 0.53f, 0.5f));
        DrawRect(new Rect2(p.X - 4, p.Y - 12, 8, 3), new Color(0.7f, 0.68f, 0.64f));
        DrawCircle(p + new Vector2(0, -16), 2.5f, new(0.7f, 0.9f, 1f, 0.45f + 0.35f * Mathf.Sin(t * 2.7f)));
    }
}
