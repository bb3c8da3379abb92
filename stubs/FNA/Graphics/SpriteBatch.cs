// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Draws textured rectangles between Begin and End. As with every draw of the plain renderer, the sprites are
/// checked and counted, not drawn; Begin and End keep XNA's rules (no nesting, no Draw outside them) and set
/// the device's states as XNA's End does.
/// </summary>
public class SpriteBatch : GraphicsResource
{
    private bool begun;
    private BlendState blendState = BlendState.AlphaBlend;
    private SamplerState samplerState = SamplerState.LinearClamp;
    private DepthStencilState depthStencilState = DepthStencilState.None;
    private RasterizerState rasterizerState = RasterizerState.CullCounterClockwise;

    /// <summary>A batch drawing on <paramref name="graphicsDevice"/>.</summary>
    public SpriteBatch(GraphicsDevice graphicsDevice) : base(graphicsDevice) => ArgumentNullException.ThrowIfNull(graphicsDevice);

    /// <summary>How many sprites were given since Begin.</summary>
    internal int SpriteCount { get; private set; }

    /// <summary>
    /// Starts a batch. Null states take XNA's defaults: AlphaBlend, LinearClamp, DepthStencilState.None and
    /// CullCounterClockwise; the effect and transform would shape the sprites on a GPU.
    /// </summary>
    public void Begin(SpriteSortMode sortMode = SpriteSortMode.Deferred, BlendState? blendState = null,
        SamplerState? samplerState = null, DepthStencilState? depthStencilState = null,
        RasterizerState? rasterizerState = null, Effect? effect = null, Matrix? transformMatrix = null)
    {
        ThrowIfDisposed();
        if (begun)
            throw new InvalidOperationException("Begin cannot be called again until End has been called");
        begun = true;
        SpriteCount = 0;
        this.blendState = blendState ?? BlendState.AlphaBlend;
        this.samplerState = samplerState ?? SamplerState.LinearClamp;
        this.depthStencilState = depthStencilState ?? DepthStencilState.None;
        this.rasterizerState = rasterizerState ?? RasterizerState.CullCounterClockwise;
        // Immediate mode sets the device's states at once; the other modes at End.
        if (sortMode == SpriteSortMode.Immediate)
            ApplyStates();
    }

    /// <summary>Draws a texture stretched over <paramref name="destinationRectangle"/>, tinted by <paramref name="color"/>.</summary>
    public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color)
    {
        ArgumentNullException.ThrowIfNull(texture);
        if (!begun)
            throw new InvalidOperationException("Begin must be called before Draw");
        SpriteCount++;
    }

    /// <summary>Ends the batch and leaves the device in the batch's states, as XNA's End does.</summary>
    public void End()
    {
        if (!begun)
            throw new InvalidOperationException("Begin must be called before End");
        begun = false;
        ApplyStates();
    }

    private void ApplyStates()
    {
        GraphicsDevice device = GraphicsDevice!;
        device.BlendState = blendState;
        device.DepthStencilState = depthStencilState;
        device.RasterizerState = rasterizerState;
        device.SamplerStates[0] = samplerState;
    }
}
