/*
 * Precomputes tables of random floats and percent values from a fixed seed, so particle randomness
 * repeats exactly. Callers hold a ushort cursor that each draw advances. The table size equals the
 * ushort range, so every cursor value is a valid index and the cursor wraps to 0 in unchecked
 * arithmetic. The helpers shape raw draws into ranges, signs and unit directions.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Particles;

public static class ParticleRandom
{
    public const int Size = 64 * 1024;

    private static float[] Floats { get; }
    private static byte[] Percents { get; }

    static ParticleRandom()
    {
        Random rnd = new Random(0);
        Floats = new float[Size];
        Percents = new byte[Size];
        for (int i = 0; i < Size; i++)
            Floats[i] = (float)rnd.NextDouble();
        for (int i = 0; i < Size; i++)
            Percents[i] = (byte)rnd.Next(100);
    }

    public static float Peek(ushort at) => Floats[at];

    public static float Next(ref ushort at) => Floats[at++];

    public static float Range(ref ushort at, float min, float max) => (Floats[at++] * (max - min) + min);

    /// <summary>
    /// An exponent above 1 biases results toward min. For example, a draw of 0.5 with distribution
    /// 2 gives 0.25 of the range.
    /// </summary>
    public static float Range(ref ushort at, float min, float max, float distribution) => (MathF.Pow(Floats[at++], distribution) * (max - min) + min);

    /// <summary>
    /// Percents hold 0 to 99, so percentNegative 30 yields -1 for about 30% of draws.
    /// </summary>
    public static int Sign(ref ushort at, int percentNegative) => Percents[at++] < percentNegative ? -1 : +1;

    public static Vector3 Cone(ref ushort at, Matrix orientation, float angle, float distribution)
    {
        // y runs from -1 up to 2·angle/π − 1, so angle π covers the full sphere and π/2 covers the
        // hemisphere y ≤ 0. Uniform y on a sphere gives uniform area.
        float y = MathF.Pow(Floats[at++], distribution) * (angle / MathF.PI) * 2 - 1;
        float lat = Floats[at++] * MathF.PI * 2;
        float r = MathF.Sqrt(1 - y * y);
        return Vector3.TransformNormal(new Vector3(r * MathF.Cos(lat), r * MathF.Sin(lat), y), orientation);
    }

    public static Vector3 Arc(ref ushort at, Matrix orientation, float horizontal, float horizontalDistribution, float verticalMin, float verticalMax, float verticalDistribution)
    {
        float lat = Floats[at++] * 2 - 1;
        // A signed draw is shaped by its magnitude and scaled to ±horizontal.
        lat = MathF.Pow(MathF.Abs(lat), horizontalDistribution) * MathF.Sign(lat) * horizontal;

        float lng = Floats[at++] * 2 - 1;
        // Maps -1 to verticalMin and +1 to verticalMax. For example, (-1·(max−min) + min + max)/2
        // = min.
        lng = (MathF.Pow(MathF.Abs(lng), verticalDistribution) * MathF.Sign(lng) * (verticalMax - verticalMin) + (verticalMin + verticalMax)) * 0.5f;
        float a = MathF.Cos(lng);
        // With lat = lng = 0 the direction is (0, 0, -1) before orientation. TransformNormal
        // ignores translation.
        return Vector3.TransformNormal(new Vector3(MathF.Sin(lat) * a, MathF.Sin(lng), -MathF.Cos(lat) * a), orientation);
    }
}
