// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The factors a blend state multiplies source and destination by.</summary>
public enum Blend
{
    /// <summary>1.</summary>
    One,

    /// <summary>0.</summary>
    Zero,

    /// <summary>1 - the source colour.</summary>
    InverseSourceColor,

    /// <summary>The source alpha.</summary>
    SourceAlpha,

    /// <summary>1 - the source alpha.</summary>
    InverseSourceAlpha,

    /// <summary>1 - the destination colour.</summary>
    InverseDestinationColor,

    /// <summary>The destination alpha.</summary>
    DestinationAlpha,

    /// <summary>1 - the destination alpha.</summary>
    InverseDestinationAlpha,
}
