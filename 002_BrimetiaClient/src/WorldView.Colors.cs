/*
 * Fixed tint colours for the world view, a test for whether a bubble has expired against the view
 * clock, and the record for staged ghosts.
 */
using Brimetia.Shared.Net;
using System.Collections.Generic;
using Godot;

namespace Brimetia.Client;

public partial class WorldView : Node2D
{
    static readonly Color ChaosTint = new(0.75f, 0.55f, 1f);
    static readonly Color GhostTint = new(1f, 1f, 1f, 0.45f);
    // Couleurs des bulles de soutien.
    static readonly Color HealGreen = new(0.45f, 1f, 0.55f), GuardAmber = new(1f, 0.78f, 0.35f);
    static readonly Color RecallBlue = new(0.35f, 0.65f, 1f), RecallPale = new(0.84f, 0.94f, 1f),
        RecallDeep = new(0.12f, 0.3f, 0.75f), RecallRed = new(1f, 0.38f, 0.35f);
    static readonly Color Gold = new(1f, 0.8f, 0.4f), Pale = new(1f, 0.97f, 0.86f);

    /// <summary>
    /// A bubble is expired only when Until is strictly below _clock, so it still shows while Until
    /// equals _clock.
    /// </summary>
    bool BubbleExpired(KeyValuePair<int, (string Line, bool Shout, double Until)> b) => b.Value.Until < _clock;

    sealed record StageGhost(int Id, EntityKind Kind, Vector2 Pos, Vector2 Facing, double Delay, int Seed)
    {
        /// <summary>
        /// Burst is not a positional parameter, so it starts false and is set after construction.
        /// </summary>
        public bool Burst;
    }
}
