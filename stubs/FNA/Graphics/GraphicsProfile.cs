// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The feature level a device is made for.</summary>
public enum GraphicsProfile
{
    /// <summary>The full feature set (shader model 3, big textures, every surface format).</summary>
    HiDef,
}
