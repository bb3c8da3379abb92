// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>A cube texture: six square faces, each with its mip chain, kept in the bytes of its format.</summary>
public class TextureCube : Texture
{
    // [face][level], faces in CubeMapFace order.
    internal readonly Surface[][] Faces;

    /// <summary>A cube of <paramref name="size"/> pixels a side, with a full mip chain when <paramref name="mipMap"/> is set.</summary>
    public TextureCube(GraphicsDevice graphicsDevice, int size, bool mipMap, SurfaceFormat format)
        : base(graphicsDevice, format, mipMap ? PixelFormats.FullChain(size, size) : 1)
    {
        if (size <= 0)
            throw new ArgumentOutOfRangeException(nameof(size), "a cube needs a positive size");
        Size = size;
        Faces = new Surface[6][];
        for (int face = 0; face < 6; face++)
        {
            Faces[face] = new Surface[LevelCount];
            for (int level = 0; level < LevelCount; level++)
                Faces[face][level] = new Surface(LevelSize(size, level), LevelSize(size, level), format);
        }
    }

    /// <summary>The width and height of each face's top level.</summary>
    public int Size { get; }

    /// <summary>Fills an area of a face's level (all of it when <paramref name="rect"/> is null).</summary>
    public void SetData<T>(CubeMapFace cubeMapFace, int level, Rectangle? rect, T[] data, int startIndex, int elementCount)
        where T : struct
    {
        CheckLevel(level);
        Face(cubeMapFace)[level].Write(rect, data, startIndex, elementCount);
    }

    internal Surface[] Face(CubeMapFace face) =>
        (int)face is >= 0 and < 6 ? Faces[(int)face] : throw new ArgumentOutOfRangeException(nameof(face));
}
