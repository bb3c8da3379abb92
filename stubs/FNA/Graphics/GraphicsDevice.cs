// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// The plain renderer that stands in for FNA's: it keeps the device state the game sets (targets, buffers,
/// textures, render states, viewport) and a back buffer of real pixels. Clear fills the bound target (the
/// back buffer, or the render targets set), so GetBackBufferData gives a real picture of what was cleared;
/// draw calls check what they are given as XNA does, and draw nothing.
/// </summary>
public class GraphicsDevice : IDisposable
{
    // Sixteen texture and sampler slots: what a shader model 3 pixel shader sees.
    private const int Slots = 16;

    private PresentationParameters parameters;
    private Surface backBuffer;
    private RenderTargetBinding[] targets = [];
    private VertexBufferBinding[] vertexBuffers = [];

    /// <summary>A device on <paramref name="adapter"/> whose back buffer is what <paramref name="presentationParameters"/> describes.</summary>
    public GraphicsDevice(GraphicsAdapter adapter, GraphicsProfile graphicsProfile, PresentationParameters presentationParameters)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(presentationParameters);
        parameters = presentationParameters.Clone();
        backBuffer = MakeBackBuffer(parameters);
        Viewport = new Viewport(0, 0, parameters.BackBufferWidth, parameters.BackBufferHeight);
    }

    /// <summary>The device's own copy of how it presents (the back buffer's size and formats).</summary>
    public PresentationParameters PresentationParameters => parameters;

    /// <summary>Whether Dispose has been called.</summary>
    public bool IsDisposed { get; private set; }

    /// <summary>The area draws map to; binding a target resets it to the whole target.</summary>
    public Viewport Viewport { get; set; }

    /// <summary>How draws blend with the target.</summary>
    public BlendState BlendState { get; set; } = BlendState.Opaque;

    /// <summary>How draws use the depth buffer.</summary>
    public DepthStencilState DepthStencilState { get; set; } = DepthStencilState.Default;

    /// <summary>Which triangles are culled.</summary>
    public RasterizerState RasterizerState { get; set; } = RasterizerState.CullCounterClockwise;

    /// <summary>The sampler state of each texture slot.</summary>
    public SamplerStateCollection SamplerStates { get; } = new(Slots);

    /// <summary>The texture bound to each slot.</summary>
    public TextureCollection Textures { get; } = new(Slots);

    /// <summary>The index buffer indexed draws read.</summary>
    public IndexBuffer? Indices { get; set; }

    /// <summary>Fills the bound target with <paramref name="color"/>, and resets depth and stencil.</summary>
    public void Clear(Color color) =>
        Clear(ClearOptions.Target | ClearOptions.DepthBuffer | ClearOptions.Stencil, color.ToVector4(), 1f, 0);

    /// <summary>Clears the buffers <paramref name="options"/> names; the colour target is filled with <paramref name="color"/>.</summary>
    public void Clear(ClearOptions options, Color color, float depth, int stencil) =>
        Clear(options, color.ToVector4(), depth, stencil);

    /// <summary>
    /// Clears the buffers <paramref name="options"/> names: with Target, every bound target (or the back
    /// buffer) is filled with <paramref name="color"/> in its own format. The stand-in keeps no depth or
    /// stencil buffer, so those have nothing to reset.
    /// </summary>
    public void Clear(ClearOptions options, Vector4 color, float depth, int stencil)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        if ((options & ClearOptions.Target) == 0)
            return;
        if (targets.Length == 0)
            backBuffer.Fill(PixelFormats.Encode(color, backBuffer.Format));
        foreach (RenderTargetBinding target in targets)
        {
            Surface surface = target.Surface;
            surface.Fill(PixelFormats.Encode(color, surface.Format));
        }
    }

    /// <summary>Binds a 2D render target, or the back buffer again when <paramref name="renderTarget"/> is null.</summary>
    public void SetRenderTarget(RenderTarget2D? renderTarget)
    {
        if (renderTarget is null)
            SetRenderTargets(null);
        else
            SetRenderTargets(new RenderTargetBinding(renderTarget));
    }

    /// <summary>Binds one face of a cube target.</summary>
    public void SetRenderTarget(RenderTargetCube renderTarget, CubeMapFace cubeMapFace)
    {
        if (renderTarget is null)
            SetRenderTargets(null);
        else
            SetRenderTargets(new RenderTargetBinding(renderTarget, cubeMapFace));
    }

    /// <summary>
    /// Binds up to four targets at once (the back buffer when none); they must share one size, and the
    /// viewport becomes the whole of them, as XNA does.
    /// </summary>
    public void SetRenderTargets(params RenderTargetBinding[]? renderTargets)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        if (renderTargets is null || renderTargets.Length == 0)
        {
            targets = [];
            Viewport = new Viewport(0, 0, backBuffer.Width, backBuffer.Height);
            return;
        }
        if (renderTargets.Length > 4)
            throw new ArgumentException("at most four render targets can be bound", nameof(renderTargets));
        Surface first = renderTargets[0].Surface;
        if (renderTargets.Any(t => t.Surface.Width != first.Width || t.Surface.Height != first.Height))
            throw new ArgumentException("the render targets differ in size", nameof(renderTargets));
        targets = (RenderTargetBinding[])renderTargets.Clone();
        Viewport = new Viewport(0, 0, first.Width, first.Height);
    }

    /// <summary>Binds one vertex buffer to stream 0 (none when null).</summary>
    public void SetVertexBuffer(VertexBuffer? vertexBuffer) =>
        SetVertexBuffers(vertexBuffer is null ? null : [new VertexBufferBinding(vertexBuffer)]);

    /// <summary>Binds vertex buffers to streams 0, 1, ... (instanced draws read the per-instance ones).</summary>
    public void SetVertexBuffers(params VertexBufferBinding[]? vertexBuffers) =>
        this.vertexBuffers = vertexBuffers is null ? [] : (VertexBufferBinding[])vertexBuffers.Clone();

    /// <summary>Draws primitives from the bound vertex buffer (checked, not drawn).</summary>
    public void DrawPrimitives(PrimitiveType primitiveType, int vertexStart, int primitiveCount)
    {
        RequireVertices();
        CheckRange(vertexStart, VertexCount(primitiveType, primitiveCount), vertexBuffers[0].VertexBuffer.VertexCount, "vertex");
    }

    /// <summary>Draws indexed primitives from the bound vertex and index buffers (checked, not drawn).</summary>
    public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices,
        int startIndex, int primitiveCount)
    {
        RequireVertices();
        RequireIndices(startIndex, primitiveType, primitiveCount);
    }

    /// <summary>Draws <paramref name="instanceCount"/> instances of indexed primitives (checked, not drawn).</summary>
    public void DrawInstancedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices,
        int startIndex, int primitiveCount, int instanceCount)
    {
        RequireVertices();
        RequireIndices(startIndex, primitiveType, primitiveCount);
        if (instanceCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(instanceCount), "an instanced draw needs at least one instance");
    }

    /// <summary>Draws primitives from vertices in an array (checked, not drawn).</summary>
    public void DrawUserPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int primitiveCount)
        where T : struct, IVertexType
    {
        ArgumentNullException.ThrowIfNull(vertexData);
        CheckRange(vertexOffset, VertexCount(primitiveType, primitiveCount), vertexData.Length, "vertex");
    }

    /// <summary>Draws indexed primitives from vertices and 16-bit indices in arrays (checked, not drawn).</summary>
    public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices,
        short[] indexData, int indexOffset, int primitiveCount) where T : struct, IVertexType
    {
        ArgumentNullException.ThrowIfNull(vertexData);
        ArgumentNullException.ThrowIfNull(indexData);
        CheckRange(vertexOffset, numVertices, vertexData.Length, "vertex");
        CheckRange(indexOffset, VertexCount(primitiveType, primitiveCount), indexData.Length, "index");
    }

    /// <summary>Copies the whole back buffer into <paramref name="data"/>, which must hold exactly its bytes (RGBA per pixel for Color).</summary>
    public void GetBackBufferData<T>(T[] data) where T : struct => GetBackBufferData(null, data, 0, data?.Length ?? 0);

    /// <summary>Copies an area of the back buffer (all of it when null) into a part of <paramref name="data"/>, rows top to bottom.</summary>
    public void GetBackBufferData<T>(Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        backBuffer.Read(rect, data, startIndex, elementCount);
    }

    /// <summary>Takes new presentation parameters and remakes the back buffer (cleared) to match.</summary>
    public void Reset(PresentationParameters presentationParameters)
    {
        ArgumentNullException.ThrowIfNull(presentationParameters);
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        parameters = presentationParameters.Clone();
        backBuffer = MakeBackBuffer(parameters);
        targets = [];
        Viewport = new Viewport(0, 0, parameters.BackBufferWidth, parameters.BackBufferHeight);
    }

    /// <summary>Releases the device; later clears and resets throw.</summary>
    public void Dispose()
    {
        IsDisposed = true;
        GC.SuppressFinalize(this);
    }

    private static Surface MakeBackBuffer(PresentationParameters parameters)
    {
        if (parameters.BackBufferWidth <= 0 || parameters.BackBufferHeight <= 0)
            throw new ArgumentException("the back buffer needs a positive size", nameof(parameters));
        // A block-compressed back buffer cannot exist; the nearest the device offers is Color.
        SurfaceFormat format = PixelFormats.IsCompressed(parameters.BackBufferFormat) ? SurfaceFormat.Color : parameters.BackBufferFormat;
        return new Surface(parameters.BackBufferWidth, parameters.BackBufferHeight, format);
    }

    private void RequireVertices()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        if (vertexBuffers.Length == 0)
            throw new InvalidOperationException("a vertex buffer must be set before drawing");
    }

    private void RequireIndices(int startIndex, PrimitiveType primitiveType, int primitiveCount)
    {
        if (Indices is null)
            throw new InvalidOperationException("an index buffer must be set before an indexed draw");
        CheckRange(startIndex, VertexCount(primitiveType, primitiveCount), Indices.IndexCount, "index");
    }

    private static void CheckRange(int start, int count, int available, string what)
    {
        if (start < 0 || count < 0 || start + count > available)
            throw new ArgumentOutOfRangeException(nameof(count), $"the draw reads {what} {start}..{start + count} of {available}");
    }

    /// <summary>How many vertices (or indices) <paramref name="primitiveCount"/> primitives of the type take.</summary>
    private static int VertexCount(PrimitiveType primitiveType, int primitiveCount)
    {
        if (primitiveCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(primitiveCount), "a draw needs at least one primitive");
        return primitiveType switch
        {
            PrimitiveType.TriangleList => primitiveCount * 3,
            PrimitiveType.TriangleStrip => primitiveCount + 2,
            PrimitiveType.LineList => primitiveCount * 2,
            _ => primitiveCount + 1,
        };
    }
}
