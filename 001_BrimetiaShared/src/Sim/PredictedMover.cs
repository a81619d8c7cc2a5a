using System.Numerics;
using Brimetia.Shared.Net;

namespace Brimetia.Shared.Sim;

/// <summary>
/// Client-side prediction for the local player.
///
/// The server runs the exact same <see cref="Movement.Step"/> at the same
/// <c>dt</c>, so replaying unacknowledged inputs on top of the last
/// authoritative position reproduces the server's trajectory.
///
/// Reconciliation snaps to the server snapshot and replays what the server
/// has not confirmed yet. No smoothing is applied to corrections; if you ever
/// add it, smooth only the visual position and never feed the smoothed value
/// back into the replay.
/// </summary>
public sealed class PredictedMover
{
    readonly MapData _map;
    readonly float _radius;
    readonly float _dt;
    float _speed;

    public Vector2 Position { get; private set; }

    /// <summary>
    /// Last applied reconciliation error in tiles. Zero on a normal frame;
    /// anything persistently above one tile means the client and server
    /// simulations have diverged (different dt, map, or speed).
    /// </summary>
    public Vector2 LastCorrection { get; private set; }
    /// <summary>
    /// Pending is a read-only view of the live buffer, so it changes as inputs are added or
    /// acknowledged.
    /// </summary>
    public int PendingCount => _pending.Count;
    public IReadOnlyList<PlayerInput> Pending => _pending;

    readonly List<PlayerInput> _pending = new();

    public PredictedMover(MapData map, float speed, float radius, float dt, Vector2 start)
    {
        _map = map;
        _speed = speed;
        _radius = radius;
        _dt = dt;
        Position = start;
    }

    /// <summary>
    /// Speed is a mutable property so the client can apply server-sent boosts
    /// without rebuilding the predictor. Reconciliation replays
    /// <c>_pending</c> at the CURRENT speed, not the speed each input was
    /// sent at.
    /// </summary>
    public float Speed { get => _speed; set => _speed = value; }

    /// <summary>The one place prediction/reconciliation applies an input to a position, so the two always move identically.</summary>
    public static Vector2 ApplyInput(Vector2 pos, in PlayerInput input, float speed, float radius, MapData map, float dt)
        => input.Aiming ? pos : Movement.Step(pos, input.Move, speed, radius, map, dt);

    /// <summary>Call once per frame with the local input.</summary>
    public void ApplyLocal(in PlayerInput input)
    {
        // The input is recorded before it is applied so that a later Reconcile can replay it if
        // the server has not confirmed it yet.
        _pending.Add(input);
        Position = ApplyInput(Position, in input, _speed, _radius, _map, _dt);
        // Bound the buffer if the server stops acknowledging (e.g. disconnect).
        if (_pending.Count > 256) _pending.RemoveRange(0, _pending.Count - 256);
    }

    /// <summary>
    /// lastProcessedSeq is the highest input sequence the server has applied to serverPosition;
    /// inputs up to and including it are dropped.
    /// </summary>
    public void Reconcile(Vector2 serverPosition, uint lastProcessedSeq)
    {
        _pending.RemoveAll(i => i.Seq <= lastProcessedSeq);

        // Replay starts from the authoritative position, never from the predicted one, so earlier
        // prediction errors do not accumulate.
        var p = serverPosition;
        foreach (var input in _pending)
            p = ApplyInput(p, in input, _speed, _radius, _map, _dt);

        // The correction is measured against the predicted position before it is overwritten, so
        // it stays zero whenever the replay lands where prediction did.
        LastCorrection = p - Position;
        Position = p;
    }

    /// <summary>Hard reset when the server rejects or moves us (portals, respawn).</summary>
    public void Teleport(Vector2 position)
    {
        // Pending inputs are cleared so they are not replayed from the new position on the next
        // reconcile.
        _pending.Clear();
        Position = position;
        LastCorrection = Vector2.Zero;
    }
}
