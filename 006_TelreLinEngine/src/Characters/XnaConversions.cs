using System.Numerics;
using XnaMatrix = Microsoft.Xna.Framework.Matrix;

namespace TelreLin.Engine.Characters;

/// <summary>Conversions from the XNA math types the content carries.</summary>
static class XnaConversions
{
    /// <summary>
    /// The XNA matrix as a System.Numerics matrix, element for element.
    /// </summary>
    public static Matrix4x4 Matrix(XnaMatrix m) => new(
       m.M11, m.M12, m.M13, m.M14,
       m.M21, m.M22, m.M23, m.M24,
       m.M31, m.M32, m.M33, m.M34,
       m.M41, m.M42, m.M43, m.M44);
}
