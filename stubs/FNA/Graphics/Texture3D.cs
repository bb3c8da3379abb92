// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>A volume texture: slices of width x height, depth deep, per mip level, kept in the bytes of its format.</summary>
public class Texture3D : Texture
{
    // [level][slice].
    internal readonly Surface[][] Levels;

    /// <summary>A volume of the given size, with a full mip chain when <paramref name="mipMap"/> is set.</summary>
    public Texture3D(GraphicsDevice graphicsDevice, int width, int height, int depth, bool mipMap, SurfaceFormat format)
        : base(graphicsDevice, format, mipMap ? PixelFormats.FullChain(width, height, depth) : 1)
    {
        if (width <= 0 || height <= 0 || depth <= 0)
            throw new ArgumentOutOfRangeException(nameof(depth), "a volume needs a positive size");
        Levels = new Surface[LevelCount][];
        for (int level = 0; level < LevelCount; level++)
        {
            Levels[level] = new Surface[LevelSize(depth, level)];
            for (int slice = 0; slice < Levels[level].Length; slice++)
                Levels[level][slice] = new Surface(LevelSize(width, level), LevelSize(height, level), format);
        }
    }

    /// <summary>
    /// Fills the box [left, right) x [top, bottom) x [front, back) of a level from <paramref name="elementCount"/>
    /// elements, slice after slice.
    /// </summary>
    public void SetData<T>(int level, int left, int top, int right, int bottom, int front, int back, T[] data,
        int startIndex, int elementCount) where T : struct
    {
        CheckLevel(level);
        Surface[] slices = Levels[level];
        if (front < 0 || back > slices.Length || back <= front)
            throw new ArgumentOutOfRangeException(nameof(back), "the box lies outside the volume");
        int total = Surface.Elements(data, startIndex, elementCount).Length;
        int perSlice = total / (back - front);
        if (perSlice * (back - front) != total || perSlice % System.Runtime.CompilerServices.Unsafe.SizeOf<T>() != 0)
            throw new ArgumentException("the data does not divide into whole slices", nameof(data));
        int elementsPerSlice = perSlice / System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
        var area = new Rectangle(left, top, right - left, bottom - top);
        for (int slice = front; slice < back; slice++)
        {
            int start = startIndex + (slice - front) * elementsPerSlice;
            slices[slice].Write(area, data, start, elementsPerSlice);
        }
    }
}
