using System;
using Microsoft.Xna.Framework;
using TelreLin.Content.Magicka;

namespace TelreLin.Engine.Cameras;

/// <summary>
/// An axis-aligned-in-its-own-frame box: <see cref="Corner"/> is one end of its diagonal, and
/// <see cref="Corner"/> plus <see cref="SideLengths"/> the opposite end, carried by
/// <see cref="Orientation"/>.
/// </summary>
public sealed record CameraBox(Vector3 Corner, Vector3 SideLengths, Quaternion Orientation)
{
    /// <summary>From a placed trigger volume.</summary>
    public static CameraBox From(TriggerAreaContent area)
    {
        ArgumentNullException.ThrowIfNull(area);
        return new(area.Corner, area.SideLengths, area.Orientation);
    }

    /// <summary>
    /// The point of the box nearest to <paramref name="point"/>: the box carried into its own
    /// frame, so measuring there is exact along every axis, then that point clamped within the
    /// volume - which leaves it untouched when it is already inside.
    /// </summary>
    /// <remarks>
    /// Clamping the transformed point rather than the transforms of the six walls is what makes
    /// it the nearest point of the <i>volume</i>, not merely of its surface: a point deep inside
    /// is left deep inside.
    /// </remarks>
    public Vector3 ClosestPoint(Vector3 point)
    {
        // Vector3.Transform assumes a unit quaternion; an unnormalized orientation would also
        // scale the point and stretch the box.
        Quaternion orientation = Quaternion.Normalize(Orientation);
        // Corner is subtracted before rotating because the box turns about its corner, which is
        // added back after rotating out again.
        Vector3 local = Vector3.Transform(point - Corner, Quaternion.Inverse(orientation));
        // Clamping from zero to SideLengths treats each side as reaching in the positive local
        // direction from Corner.
        return Corner + Vector3.Transform(Vector3.Clamp(local, Vector3.Zero, SideLengths), orientation);
    }
}
