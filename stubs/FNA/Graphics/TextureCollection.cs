// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The textures bound to the device's texture slots.</summary>
public sealed class TextureCollection
{
    private readonly Texture?[] textures;

    internal TextureCollection(int slots) => textures = new Texture?[slots];

    /// <summary>The texture of slot <paramref name="index"/> (null when none is bound).</summary>
    public Texture? this[int index]
    {
        get => textures[index];
        set => textures[index] = value;
    }
}
