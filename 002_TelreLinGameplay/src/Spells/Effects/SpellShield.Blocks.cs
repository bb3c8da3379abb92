using System.Numerics;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
/// The shield as something in the way (<see cref="IShield"/>): what it blocks, and which other
/// shields it overlaps.
/// </summary>
public sealed partial class SpellShield
{
    /// <summary>
    /// Whether the segment from <paramref name="from"/> to <paramref name="to"/> runs into the
    /// shell, and where first; <paramref name="tolerance"/> grows a wall's box. A passable shield
    /// blocks nothing, as its blocker in the physics lets everything through.
    /// </summary>
    public bool Blocks(Vector3 from, Vector3 to, float tolerance, out Vector3 hit)
    {
        hit = default;
        if (dead || IsPassable)
        {
            return false;
        }

        return Crossing(Segment.Between(from, to), tolerance, out hit) is not null;
    }

    /// <summary>
    /// Whether this shield and <paramref name="other"/> overlap, seen from above: two shells whose
    /// edges cross within both caps, a wall whose line crosses a shell's edge within its cap, or
    /// two walls closer than a wall is thick.
    /// </summary>
    private bool Overlaps(SpellShield other)
    {
        var walls = (Shape == ShieldShape.Wall ? 1 : 0) + (other.Shape == ShieldShape.Wall ? 1 : 0);
        if (walls == 0)
        {
            return CirclesCross(this, other);
        }

        if (walls == 2)
        {
            var thick = WallHalfSize.X * 2f;
            return Segment.DistanceSquared(Flat(Line()), Flat(other.Line()), out _, out _) < thick * thick;
        }

        var (wall, shell) = Shape == ShieldShape.Wall ? (this, other) : (other, this);
        return LineCrossesShell(Flat(wall.Line()), shell);
    }

    /// <summary>Whether a flat line crosses the edge of a shell, seen from above, within its cap.</summary>
    private static bool LineCrossesShell(Segment line, SpellShield shell)
    {
        var origin = new Vector2(line.Origin.X, line.Origin.Z);
        var delta = new Vector2(line.Delta.X, line.Delta.Z);
        var centre = new Vector2(shell.Centre.X, shell.Centre.Z);
        var facing = new Vector2(shell.Facing.X, shell.Facing.Z);

        // |o + t·d − c| = r, with half the linear term as in Crossing.
        var offset = origin - centre;
        var squared = delta.LengthSquared();
        var half = Vector2.Dot(delta, offset);
        var discriminant = half * half - squared * (offset.LengthSquared() - shell.ShellRadius * shell.ShellRadius);
        if (squared <= 1e-12f || discriminant < 0f)
        {
            return false;
        }

        var root = MathF.Sqrt(discriminant);
        foreach (var t in new[] { (-half - root) / squared, (-half + root) / squared })
        {
            if (t >= 0f && t <= 1f && Angle2(facing, origin + delta * t - centre) <= shell.CapAngle)
            {
                return true;
            }
        }

        return false;
    }
}
