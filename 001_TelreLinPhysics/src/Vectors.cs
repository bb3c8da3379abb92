using System.Numerics;

namespace TelreLin.Physics;

internal static class Vectors
{
    /// <summary>Turns an engine vector into a jitter vector.</summary>
    public static Jitter2.LinearMath.JVector ToJitter(this Vector3 v)
        => new(v.X, v.Y, v.Z);

    /// <summary>Turns a jitter vector into an engine vector.</summary>
    public static Vector3 ToNumerics(this Jitter2.LinearMath.JVector v)
        => new(v.X, v.Y, v.Z);

    /// <summary>
    /// False if any axis is NaN or infinite.
    /// </summary>
    public static bool IsFinite(Vector3 v)
        => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    /// <summary>
    /// Returns v unchanged, so it can wrap an argument inline.
    /// </summary>
    public static Vector3 ThrowIfNotFinite(Vector3 v, string name)
        => IsFinite(v) ? v : throw new ArgumentOutOfRangeException(name, v, "must be finite");
}
