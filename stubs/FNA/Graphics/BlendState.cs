// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// How a draw's colour is blended with the target's: result = source x source factor + destination x
/// destination factor, for colour and alpha apart, on the channels written. The stand-in keeps the values.
/// </summary>
public class BlendState : GraphicsResource
{
    /// <summary>Adds the source, weighted by its alpha, to what is there.</summary>
    public static readonly BlendState Additive = new(Blend.SourceAlpha, Blend.One);

    /// <summary>Blends premultiplied-alpha colour over what is there.</summary>
    public static readonly BlendState AlphaBlend = new(Blend.One, Blend.InverseSourceAlpha);

    /// <summary>Blends straight-alpha colour over what is there.</summary>
    public static readonly BlendState NonPremultiplied =
        new(Blend.SourceAlpha, Blend.InverseSourceAlpha);

    /// <summary>Replaces what is there.</summary>
    public static readonly BlendState Opaque = new(Blend.One, Blend.Zero);

    /// <summary>A state that writes the source over the destination unchanged (One, Zero), every channel.</summary>
    public BlendState() : base(null)
    {
    }

    private BlendState(Blend source, Blend destination) : base(null)
    {
        ColorSourceBlend = AlphaSourceBlend = source;
        ColorDestinationBlend = AlphaDestinationBlend = destination;
    }

    /// <summary>The factor of the source colour.</summary>
    public Blend ColorSourceBlend { get; set; } = Blend.One;

    /// <summary>The factor of the destination colour.</summary>
    public Blend ColorDestinationBlend { get; set; } = Blend.Zero;

    /// <summary>The factor of the source alpha.</summary>
    public Blend AlphaSourceBlend { get; set; } = Blend.One;

    /// <summary>The factor of the destination alpha.</summary>
    public Blend AlphaDestinationBlend { get; set; } = Blend.Zero;

    /// <summary>The channels a draw writes.</summary>
    public ColorWriteChannels ColorWriteChannels { get; set; } = ColorWriteChannels.All;
}
