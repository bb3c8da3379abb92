// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>How a texture is sampled: the filter and what lies past its edges. The stand-in keeps the values.</summary>
public class SamplerState : GraphicsResource
{
    /// <summary>Bilinear, edges clamped.</summary>
    public static readonly SamplerState LinearClamp = new(TextureFilter.Linear, TextureAddressMode.Clamp);

    /// <summary>Bilinear, the texture repeating.</summary>
    public static readonly SamplerState LinearWrap = new(TextureFilter.Linear, TextureAddressMode.Wrap);

    /// <summary>Nearest texel, edges clamped.</summary>
    public static readonly SamplerState PointClamp = new(TextureFilter.Point, TextureAddressMode.Clamp);

    private SamplerState(TextureFilter filter, TextureAddressMode address) : base(null)
    {
        Filter = filter;
        AddressU = AddressV = AddressW = address;
    }

    /// <summary>How texels are filtered.</summary>
    public TextureFilter Filter { get; set; } = TextureFilter.Linear;

    /// <summary>What lies past the left and right edges.</summary>
    public TextureAddressMode AddressU { get; set; } = TextureAddressMode.Wrap;

    /// <summary>What lies past the top and bottom edges.</summary>
    public TextureAddressMode AddressV { get; set; } = TextureAddressMode.Wrap;

    /// <summary>What lies past the front and back of a volume.</summary>
    public TextureAddressMode AddressW { get; set; } = TextureAddressMode.Wrap;
}
