using System.Numerics;

namespace Brimetia.Shared.Sim;

/// <summary>A potential attack target, flattened for the shared selector.</summary>
/// <param name="Id">Enemy id.</param>
/// <param name="Position">Current world position.</param>
/// <param name="Health">Current health.</param>
/// <param name="MaxHealth">Maximum health; 0 or less ranks as full health.</param>
/// <param name="Speed">Current movement speed in tiles per second.</param>
/// <param name="IsRanged">Whether this enemy archetype attacks from a distance (shooter/caster) rather than in melee.</param>
public readonly record struct TargetCandidate(int Id, Vector2 Position, float Health, float MaxHealth, float Speed, bool IsRanged);

/// <summary>Pure, deterministic target selection shared by client (lock indicator) and server (authoritative attacks).</summary>
public static class Targeting
{
    /// <summary>
    /// Picks the best enemy in <paramref name="candidates"/> for an attack originating at
    /// <paramref name="from"/> with the given <paramref name="range"/> and
    /// <paramref name="priority"/>. A clear line of sight is mandatory; if no
    /// candidate has one, this returns -1 (no target) for every priority, so
    /// walls genuinely block targeting, not just damage.
    ///
    /// Among clear-LOS candidates:
    /// - <see cref="TargetPriority.Nearest"/>: smallest distance wins.
    /// - <see cref="TargetPriority.LowestHealth"/>: smallest fraction of max health wins.
    /// - <see cref="TargetPriority.Fastest"/>: highest speed wins.
    /// - <see cref="TargetPriority.Ranged"/>: ranged (shooter/caster) enemies are
    ///   preferred over melee ones; among candidates of the same kind, the
    ///   nearest wins.
    ///
    /// Ties are broken by distance, then by order in <paramref name="candidates"/>
    /// (the earlier candidate wins).
    /// </summary>
    public static int Select(Vector2 from, float range, TargetPriority priority, IReadOnlyList<TargetCandidate> candidates, MapData map)
    {
        int bestId = -1;
        float bestScore = float.MaxValue;
        float bestDist = float.MaxValue;
        bool bestRanged = false;
        // Distances are compared squared throughout, so dist and the Nearest score are in tiles², and
        // the 0.0001 tie tolerance applies to tiles² for those priorities.
        float rangeSq = range * range;

        for (int i = 0; i < candidates.Count; i++)
        {
            var c = candidates[i];
            var dist = Vector2.DistanceSquared(from, c.Position);
            // The range test runs before the line-of-sight query, so out-of-range candidates never
            // reach the map.
            if (dist > rangeSq) continue;
            if (!map.HasLineOfSight(from, c.Position)) continue;

            // Always false unless the priority is Ranged, so for the other priorities the bucket
            // test below never decides.
            bool ranged = priority == TargetPriority.Ranged && c.IsRanged;

            // Lower score = better for every priority except Fastest, where a
            // higher speed is better, so its score is negated. This keeps a
            // single comparison below regardless of priority direction.
            float score = priority switch
            {
                TargetPriority.Nearest => dist,
                TargetPriority.LowestHealth => c.MaxHealth > 0 ? c.Health / c.MaxHealth : 1f,
                TargetPriority.Fastest => -c.Speed,
                TargetPriority.Ranged => dist, // melee/ranged bucket decides first, distance decides within it
                _ => dist,
            };

            bool replace;
            // The ranged bucket decides before score; only candidates in the same bucket are
            // compared by score.
            if (ranged != bestRanged)
                replace = ranged; // a clear-LOS ranged enemy beats any clear-LOS melee one
            else if (MathF.Abs(score - bestScore) > 0.0001f)
                replace = score < bestScore;
            else
                replace = dist < bestDist;

            // The first candidate that passes range and line of sight is always taken, whatever
            // the sentinel score, so Fastest's negative scores compare correctly from there on.
            if (bestId == -1 || replace)
            {
                bestId = c.Id;
                bestScore = score;
                bestDist = dist;
                bestRanged = ranged;
            }
        }
        // Returns -1 for an empty list or when no candidate passes both the range and
        // line-of-sight tests.
        return bestId;
    }
}
