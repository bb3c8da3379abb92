// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The order a SpriteBatch draws its sprites in.</summary>
public enum SpriteSortMode
{
    /// <summary>In the order given, at End.</summary>
    Deferred,

    /// <summary>At once, as each is drawn.</summary>
    Immediate,
}
