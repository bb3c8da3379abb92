// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The shape of an effect parameter.</summary>
public enum EffectParameterClass
{
    /// <summary>One value.</summary>
    Scalar,

    /// <summary>A row of values.</summary>
    Vector,

    /// <summary>Rows and columns of values.</summary>
    Matrix,

    /// <summary>A texture, string or other object.</summary>
    Object,

    /// <summary>A structure with members.</summary>
    Struct,
}
