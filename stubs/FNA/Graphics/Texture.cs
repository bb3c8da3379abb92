// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The base of every texture: a pixel format and a chain of mip levels.</summary>
public abstract class Texture : GraphicsResource
{
    /// <summary>A texture of <paramref name="device"/> with <paramref name="levelCount"/> levels of <paramref name="format"/>.</summary>
    private protected Texture(GraphicsDevice device, SurfaceFormat format, int levelCount) : base(device)
    {
        ArgumentNullException.ThrowIfNull(device);
        Format = format;
        LevelCount = levelCount;
    }

    /// <summary>The layout of every level's pixels.</summary>
    public SurfaceFormat Format { get; }

    /// <summary>How many mip levels the texture has (1 without mipmaps).</summary>
    public int LevelCount { get; }

    /// <summary>The size of a level: halved per level, never under 1.</summary>
    private protected static int LevelSize(int size, int level) => Math.Max(1, size >> level);

    /// <summary>Throws for a level the texture does not have.</summary>
    private protected void CheckLevel(int level)
    {
        ThrowIfDisposed();
        if (level < 0 || level >= LevelCount)
            throw new ArgumentOutOfRangeException(nameof(level), $"the texture has {LevelCount} levels");
    }
}
