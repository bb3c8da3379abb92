using System.Numerics;

namespace TelreLin.Gameplay.AI;

/// <summary>Shared structure and information defining the world.</summary>
/// <remarks>Created using loaded level and immutable.</remarks>
public interface IAiPlaces
{
    /// <summary>Tries to obtain <see cref="Location"/> of the locator with the specified index.</summary>
    Vector3? Locator(int locator);

    /// <summary>Chooses an <see cref="Area"/> closest to the given <paramref name="point"/>.</summary>
    /// <returns>The closest point, or <see langword="null"/> if not found.</returns>
    Vector3? ClosestInArea(int area, Vector3 point);
}
