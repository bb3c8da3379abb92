// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>A vertex struct that can say its own layout.</summary>
public interface IVertexType
{
    /// <summary>The layout of the struct.</summary>
    VertexDeclaration VertexDeclaration { get; }
}
