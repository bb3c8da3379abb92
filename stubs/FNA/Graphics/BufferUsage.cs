// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>How a vertex or index buffer will be used.</summary>
public enum BufferUsage
{
    /// <summary>Only written by the program.</summary>
    WriteOnly,
}
