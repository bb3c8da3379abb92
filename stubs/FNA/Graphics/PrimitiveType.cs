// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>How vertices form primitives.</summary>
public enum PrimitiveType
{
    /// <summary>Each three vertices make a triangle.</summary>
    TriangleList,

    /// <summary>Each vertex after the first two makes a triangle with the two before it.</summary>
    TriangleStrip,

    /// <summary>Each two vertices make a line.</summary>
    LineList,
}
