using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Cameras;

/// <summary>
/// One subject the camera should keep in frame: where they are, and where their feet are when
/// that is known.
/// </summary>
public readonly record struct CameraSubject(Vector3 Position, float? Feet);

/// <summary>
/// Where the camera looks.
/// </summary>
public static class CameraFocus
{
    /// <summary>
    /// How quickly the pull toward a foe fades with distance: each foe's offset is weighted by
    /// this raised to its squared distance.
    /// </summary>
    public const float PullFalloff = 0.99775f;

    /// <summary>
    /// The point the camera centres on: the local players' centre, or the network players' when
    /// there are no local ones, nudged toward the enemies - or null for no players at all.
    /// </summary>
    public static Vector3? Players(
        IReadOnlyList<CameraSubject> local,
        IReadOnlyList<CameraSubject> network,
        Vector3 ground,
        IReadOnlyList<Vector3> enemies)
    {
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(enemies);
        // Local players take precedence: network players count only when there are no local ones.
        Vector3? players = Centre(local) ?? Centre(network);
        // Enemies only shift an existing centre; with no players they are ignored.
        return players.HasValue ? players.Value + Pull(ground, enemies) : null;
    }

    /// <summary>The plain centre of the players, off the ground below them when they are standing.</summary>
    public static Vector3? Centre(IReadOnlyList<CameraSubject> players)
    {
        ArgumentNullException.ThrowIfNull(players);
        if (players.Count == 0)
        {
            return null;
        }

        Vector3 sum = Vector3.Zero;
        float feet = 0f;
        int standing = 0;
        foreach (CameraSubject subject in players)
        {
            sum += subject.Position;
            // Y averages only the subjects whose feet are known: feet at 0 and 2 plus one unknown
            // give Y 1, while X and Z still average all three.
            if (subject.Feet is float level)
            {
                feet += level;
                standing++;
            }
        }

        Vector3 centre = sum / players.Count;
        return standing == 0
            ? centre
            : centre with { Y = feet / standing };
    }

    /// <summary>
    /// The nudge off the players' centre toward the enemies around their feet: the offsets to
    /// each, weighted by <see cref="PullFalloff"/> at their squared length, averaged - a
    /// single sum would scale with the count rather than with how far the fight reaches.
    /// </summary>
    public static Vector3 Pull(Vector3 ground, IReadOnlyList<Vector3> enemies)
    {
        ArgumentNullException.ThrowIfNull(enemies);
        if (enemies.Count == 0)
        {
            // This also keeps the final division from being by zero.
            return Vector3.Zero;
        }

        Vector3 drawn = Vector3.Zero;
        foreach (Vector3 enemy in enemies)
        {
            Vector3 offset = enemy - ground;
            // At 10 units the weight is about 0.80, at 20 about 0.41, at 40 about 0.03.
            drawn += offset * (float)Math.Pow(PullFalloff, offset.LengthSquared());
        }
        // Distant enemies count toward the divisor though they add almost nothing, so they dilute
        // a near one's pull.
        return drawn / enemies.Count;
    }
}
