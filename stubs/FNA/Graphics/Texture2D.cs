// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// A 2D texture that keeps its pixels (every mip level, in the bytes of its format) as SetData writes them,
/// and SaveAsPng writes a real PNG of it.
/// </summary>
public class Texture2D : Texture
{
    internal readonly Surface[] Levels;

    /// <summary>A <see cref="SurfaceFormat.Color"/> texture without mipmaps.</summary>
    public Texture2D(GraphicsDevice graphicsDevice, int width, int height)
        : this(graphicsDevice, width, height, false, SurfaceFormat.Color)
    {
    }

    /// <summary>A texture of <paramref name="format"/>, with a full mip chain when <paramref name="mipMap"/> is set.</summary>
    public Texture2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat format)
        : base(graphicsDevice, format, mipMap ? PixelFormats.FullChain(width, height) : 1)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height), "a texture needs a positive size");
        Width = width;
        Height = height;
        Levels = new Surface[LevelCount];
        for (int level = 0; level < LevelCount; level++)
            Levels[level] = new Surface(LevelSize(width, level), LevelSize(height, level), format);
    }

    /// <summary>The width of the top level in pixels.</summary>
    public int Width { get; }

    /// <summary>The height of the top level in pixels.</summary>
    public int Height { get; }

    /// <summary>Fills the whole top level; the data must hold exactly its bytes.</summary>
    public void SetData<T>(T[] data) where T : struct => SetData(0, null, data, 0, data?.Length ?? 0);

    /// <summary>Fills an area of a level (all of it when <paramref name="rect"/> is null); compressed formats take whole blocks.</summary>
    public void SetData<T>(int level, Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct
    {
        CheckLevel(level);
        Levels[level].Write(rect, data, startIndex, elementCount);
    }

    /// <summary>
    /// Writes the top level to <paramref name="stream"/> as a PNG of <paramref name="width"/> x
    /// <paramref name="height"/> (scaled to that size, nearest pixel, when it differs), whatever the format.
    /// </summary>
    public void SaveAsPng(Stream stream, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ThrowIfDisposed();
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(width <= 0 ? nameof(width) : nameof(height), "a picture needs a positive size");
        Surface top = Levels[0];
        byte[] rgba = PixelFormats.ToRgba(Format, top.Data, Width, Height);
        if (width != Width || height != Height)
        {
            var scaled = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                Buffer.BlockCopy(rgba, ((y * Height / height) * Width + x * Width / width) * 4, scaled, (y * width + x) * 4, 4);
            rgba = scaled;
        }
        PngWriter.Write(stream, width, height, rgba);
    }
}
