// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>How often a frame may be shown: with the screen's refresh (vertical sync) or at once.</summary>
public enum PresentInterval
{
    /// <summary>Once per refresh, the default.</summary>
    Default,
}
