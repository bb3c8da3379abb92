using Microsoft.Xna.Framework.Graphics;

namespace TelreLin.Engine.Rendering;

using Microsoft.Xna.Framework;

/// <summary>
/// The volume is scaled first, then moved: with Radius 2 at (10,0,0), the unit point (1,0,0) lands
/// at (12,0,0).
/// </summary>
public sealed partial record PointLighting(
    Vector3 Position, float Radius, Vector3 Diffuse, Vector3 Ambient, float Specular, int ShadowMapSize = 0)
{
    /// <summary>
    /// Gets the world transform of the light's volume: scaled by <see cref="Radius"/>, moved to <see cref="Position"/>.
    /// </summary>
    public Matrix World => Matrix.CreateScale(Radius) * Matrix.CreateTranslation(Position);
}
