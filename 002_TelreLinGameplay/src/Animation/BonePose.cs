using System.Numerics;

namespace TelreLin.Gameplay.Animation;

/// <summary>
/// One bone's animated transform, relative to its parent, with scale.
/// </summary>
public readonly record struct BonePose(Vector3 Translation, Quaternion Rotation, Vector3 Scale)
{
    /// <summary>The bind-neutral pose every channel-less bone uses.</summary>
    public static BonePose Identity { get; } = new(Vector3.Zero, Quaternion.Identity, Vector3.One);

    /// <summary>Converts to the equivalent scale, rotation, translation matrix.</summary>
    public Matrix4x4 ToMatrix()
    {
        // Only the 3x3 part is scaled below; the translation row is left unscaled, so setting it
        // first gives the same result.
        Matrix4x4 m = Matrix4x4.CreateFromQuaternion(Rotation);
        m.Translation = Translation;
        m.M11 *= Scale.X; m.M12 *= Scale.X; m.M13 *= Scale.X;
        m.M21 *= Scale.Y; m.M22 *= Scale.Y; m.M23 *= Scale.Y;
        m.M31 *= Scale.Z; m.M32 *= Scale.Z; m.M33 *= Scale.Z;
        return m;
    }

    /// <summary>Linear blend between two poses.</summary>
    /// <param name="amount">Clamped to 0..1.</param>
    public static BonePose Lerp(BonePose a, BonePose b, float amount)
    {
        // The clamp keeps the blend between the two poses even when the caller's fade overshoots,
        // as an unclamped cross-fade ratio can.
        amount = Math.Clamp(amount, 0f, 1f);
        return new BonePose(
            Vector3.Lerp(a.Translation, b.Translation, amount),
            Quaternion.Lerp(a.Rotation, b.Rotation, amount),
            Vector3.Lerp(a.Scale, b.Scale, amount));
    }
}
