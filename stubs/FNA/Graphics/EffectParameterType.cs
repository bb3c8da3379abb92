// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The element type of an effect parameter.</summary>
public enum EffectParameterType
{
    /// <summary>No value.</summary>
    Void,

    /// <summary>Booleans.</summary>
    Bool,

    /// <summary>Integers.</summary>
    Int32,

    /// <summary>Floats.</summary>
    Single,

    /// <summary>A string.</summary>
    String,

    /// <summary>A texture of any shape.</summary>
    Texture,

    /// <summary>A 1D texture.</summary>
    Texture1D,

    /// <summary>A 2D texture.</summary>
    Texture2D,

    /// <summary>A 3D texture.</summary>
    Texture3D,

    /// <summary>A cube texture.</summary>
    TextureCube,
}
