using System.Numerics;

namespace TelreLin.Gameplay.Props;

/// <summary>
/// The box a prop's solid body is built from.
/// </summary>
/// <param name="Corner"> The box's least corner in the model's frame. </param>
/// <param name="Sides">  How far it goes along X, Y and Z from that corner. </param>
/// <param name="Orientation"> Its turn, applied to the sides. </param>
public sealed record PropBox(Vector3 Corner, Vector3 Sides, Quaternion Orientation)
{
    /// <summary>An empty box at the origin with no turn.</summary>
    public static PropBox None { get; } = new(Vector3.Zero, Vector3.Zero, Quaternion.Identity);

    /// <summary>Its middle: the <see cref="Corner"/> plus half the sides, turned by its
    /// <see cref="Orientation"/>.</summary>
    public Vector3 Centre => Corner + Vector3.Transform(Sides / 2f, Orientation);
}
