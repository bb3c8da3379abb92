using System.Numerics;

namespace TelreLin.Gameplay.Entities;

/// <summary>A magick <c>Mia-Hu</c> shield that is collided with after simpler hit detection is performed.</summary>
/// <remarks>Disc-like object that always moves with the head of a character.</remarks>
public interface IShield
{
    Vector3 Position { get; }

    float Radius { get; }

    bool IsSphere { get; }

    /// <summary>
    /// Checks the segment from from to to; read hit only when the result is true.
    /// </summary>
    bool Blocks(Vector3 from, Vector3 to, float tolerance, out Vector3 hit);
}
