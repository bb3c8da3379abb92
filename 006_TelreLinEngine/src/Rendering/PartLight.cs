using Microsoft.Xna.Framework;

using TelreLin.Content;
using TelreLin.Content.Magicka;

namespace TelreLin.Engine.Rendering;

/// <summary>A light riding an animating level part: a point or spot light welded to a part,
/// or the level's sun turned by a part. A part without a finite rest pose carries
/// nothing.<para>Building the set with <see cref="Of"/> and placing it with <see
/// cref="Place(FrameLights, IReadOnlyList{PartLight}, IReadOnlyList{Matrix})"/> need no
/// GPU device</para></summary>
/// <param name="Part">The index of the carrying part in the level's order</param>
/// <param name="Kind">What the light is—and what its level-owned record is</param>
/// <param name="Light">The index of the light in its level record's own list (unused for
/// <see cref="PartLightKind.Sun"/>)</param>
/// <param name="Local">The offset from the carrying part, the attachment's authored local
/// transform</param>
public sealed record PartLight(
    int Part,
    PartLightKind Kind,
    int Light,
    Matrix Local)
{
    /// <summary>Every light of a level riding an animating part: its attachments naming a
    /// point light the level builds, a spot the level builds, or the level's sun.
    /// Attachments naming no such light are skipped</summary>
    /// <param name="level">A parsed level</param>
    public static IReadOnlyList<PartLight> Of(LevelModelContent level)
    {
        ArgumentNullException.ThrowIfNull(level);

        // Names are compared as lowercase hashes, so matching ignores case. A light's position in
        // this filtered list is the index stored in Light, so the filter must pick lights in the
        // same order the level record lists them.
        List<int> points = [.. level.Lights.Where(SceneLighting.IsPoint)
            .Select(l => LegacyStringHash.Lower(l.Name))];
        List<int> spots = [.. level.Lights.Where(SceneLighting.IsSpot)
            .Select(l => LegacyStringHash.Lower(l.Name))];
        int? sun = SceneLighting.SunOf(level.Lights) is { } direction
            ? LegacyStringHash.Lower(direction.Name)
            : null;

        List<PartLight> riding = [];
        IReadOnlyList<AnimatedLevelPartContent> parts = LevelParts.Order(level.AnimatedParts);
        Matrix[] rests = LevelParts.Rests(level.AnimatedParts);
        for (int i = 0; i < parts.Count; i++)
        {
            // A part without a finite rest pose carries no lights
            IReadOnlyList<PartLightAttachment> attached = LevelParts.IsFinite(rests[i]) ? parts[i].Lights : [];

            foreach (PartLightAttachment attachment in attached)
            {
                int name = LegacyStringHash.Lower(attachment.LightName);
                // IndexOf takes the first match, so when two lights share a hashed name, only the
                // first can ride.
                int point = points.IndexOf(name);
                // Point lights are tried before spots and spots before the sun, so a name matching
                // more than one kind rides as the first kind that matches.
                if (point >= 0)
                {
                    riding.Add(new PartLight(i, PartLightKind.Point, point, attachment.LocalTransform));
                    continue;
                }

                int spot = spots.IndexOf(name);
                if (spot >= 0)
                {
                    riding.Add(new PartLight(i, PartLightKind.Spot, spot, attachment.LocalTransform));
                    continue;
                }

                if (sun is { } s && name == s)
                {
                    // The index is always 0 here because the sun has no list.
                    riding.Add(new PartLight(i, PartLightKind.Sun, 0, attachment.LocalTransform));
                }
            }
        }

        return riding;
    }

    /// <summary>The lights a level's riders add onto the level's own, for this
    /// frame's <paramref name="parts"/>: each riding attachment put where its part
    /// stands, and where it faces</summary>
    /// <param name="level">The GPU copy of the parsed level</param>
    /// <param name="parts">The level's animating values this frame</param>
    public static FrameLights Place(GpuLevel level, IReadOnlyList<Matrix> parts)
    {
        ArgumentNullException.ThrowIfNull(level);
        return Place(level.Lights, level.PartLights, parts);
    }

    /// <summary>The lights a set of riders adds onto another set, for this frame's
    /// <paramref name="parts"/>: each riding attachment put where its part stands, and
    /// where it faces—the shared body of <see cref="Place(GpuLevel, IReadOnlyList{Matrix})"/></summary>
    /// <param name="lights">The lights to place over</param>
    /// <param name="riding">The attachments to add, indexed against the level's animating
    /// values</param>
    /// <param name="parts">The poses this frame; <see langword="null"/> ignores the riders
    /// and returns <paramref name="lights"/> unchanged</param>
    public static FrameLights Place(
        FrameLights lights, IReadOnlyList<PartLight> riding, IReadOnlyList<Matrix>? parts)
    {
        ArgumentNullException.ThrowIfNull(lights);
        ArgumentNullException.ThrowIfNull(riding);

        // With null poses or no riders, the same instance is returned.
        if (parts is null || riding.Count == 0)
        {
            return lights;
        }

        // The lists are copied so the caller's FrameLights is never changed.
        PointLighting[] points = [.. lights.Points];
        SpotLighting[] spots = [.. lights.Spots];
        Vector3? sun = lights.SunDirection;

        // Riders whose part has no pose this frame are skipped.
        foreach (PartLight light in riding.Where(l => l.Part < parts.Count))
        {
            // The attachment's local transform concatenated after the part's pose;
            // a non-finite result is skipped
            Matrix world = light.Local * parts[light.Part];
            if (!LevelParts.IsFinite(world))
            {
                continue;
            }

            switch (light.Kind)
            {
                case PartLightKind.Point:
                    // A light index past the level's list is ignored.
                    if (light.Light < points.Length)
                    {
                        points[light.Light] = points[light.Light] with { Position = world.Translation };
                    }
                    break;

                case PartLightKind.Spot:
                    if (light.Light < spots.Length)
                    {
                        spots[light.Light] = spots[light.Light] with
                        {
                            Position = world.Translation, Direction = Way(world.Forward) ?? spots[light.Light].Direction
                        };
                    }
                    break;

                case PartLightKind.Sun:
                    // When several riders turn the sun, the last one with a usable facing wins.
                    sun = Way(world.Forward) ?? sun;
                    break;
            }
        }

        return new FrameLights(points, spots, sun);
    }

    /// <summary>The way a part faces, normalized—or <see langword="null"/> on a
    /// degenerate (zero or NaN) facing</summary>
    private static Vector3? Way(Vector3 facing) => facing.LengthSquared() > 1e-12f
        ? Vector3.Normalize(facing)
        : null;
}
