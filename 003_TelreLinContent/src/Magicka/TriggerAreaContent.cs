/*
 * A named box given by its corner, side lengths and rotation.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

public sealed record TriggerAreaContent(string Name, Vector3 Corner, Vector3 SideLengths, Quaternion Orientation)
{
    /// <summary>
    /// Sides (2,4,6) with identity rotation give Corner+(1,2,3).
    /// </summary>
    public Vector3 Center => Corner + Vector3.Transform(SideLengths / 2, Orientation);
}
