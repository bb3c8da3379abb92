// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls, with XNA's results.
namespace Microsoft.Xna.Framework;

/// <summary>XNA's common float constants and scalar helpers.</summary>
public static class MathHelper
{
    /// <summary>π as a float.</summary>
    public const float Pi = MathF.PI;

    /// <summary>2π as a float: a full turn in radians.</summary>
    public const float TwoPi = MathF.PI * 2f;

    /// <summary>Linear interpolation from <paramref name="value1"/> to <paramref name="value2"/> by <paramref name="amount"/>.</summary>
    public static float Lerp(float value1, float value2, float amount) => value1 + (value2 - value1) * amount;

    /// <summary>Degrees to radians.</summary>
    public static float ToRadians(float degrees) => degrees * (MathF.PI / 180f);

    /// <summary>Clamps <paramref name="value"/> into [min, max], as XNA does (max wins when min &gt; max).</summary>
    public static float Clamp(float value, float min, float max)
    {
        value = value > max ? max : value;
        return value < min ? min : value;
    }

    /// <summary>Brings an angle into (-π, π], the range XNA's WrapAngle gives.</summary>
    public static float WrapAngle(float angle)
    {
        angle = MathF.IEEERemainder(angle, TwoPi);
        if (angle <= -Pi)
            angle += TwoPi;
        else if (angle > Pi)
            angle -= TwoPi;
        return angle;
    }
}
