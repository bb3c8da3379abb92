// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>How SetData on a dynamic buffer treats what the GPU may still read.</summary>
public enum SetDataOptions
{
    /// <summary>Throw the old contents away.</summary>
    Discard,
}
