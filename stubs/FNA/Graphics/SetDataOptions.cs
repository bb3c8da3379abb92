// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>How SetData on a dynamic buffer treats what the GPU may still read.</summary>
public enum SetDataOptions
{
    /// <summary>Overwrite in place.</summary>
    None,

    /// <summary>Throw the old contents away.</summary>
    Discard,

    /// <summary>Promise not to touch what is in use.</summary>
    NoOverwrite,
}
