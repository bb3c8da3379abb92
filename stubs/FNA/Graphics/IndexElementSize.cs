// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The size of one index.</summary>
public enum IndexElementSize
{
    /// <summary>16-bit indices.</summary>
    SixteenBits,

    /// <summary>32-bit indices.</summary>
    ThirtyTwoBits,
}
