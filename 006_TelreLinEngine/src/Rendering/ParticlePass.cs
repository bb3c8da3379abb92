/*
 * Draws a particle pool's records as instanced quads with one effect. The constructor checks for
 * exactly four sprite sheets and for every name in Parameters on the effect. It then builds a
 * fixed four-corner quad, its six indices and a dynamic instance buffer of 32 768 records. Each
 * Draw copies the pool's records into that buffer, sets the camera, depth texture and sheets, and
 * issues one instanced draw per effect pass. Dispose releases the buffers and the sheets, but not
 * the effect.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Engine.Particles;

namespace TelreLin.Engine.Rendering;

/// <summary>The particle effect, bound and drawn from the FNA side.</summary>
internal sealed class ParticlePass : IDisposable
{
    // The instance stream: one record per particle, its elements as the
    // particle effect reads them
    private static readonly VertexDeclaration Records = new(
        new VertexElement(00, VertexElementFormat.Vector4, VertexElementUsage.Position, 1),
        new VertexElement(16, VertexElementFormat.Vector2, VertexElementUsage.Normal, 1),
        new VertexElement(24, VertexElementFormat.Vector4, VertexElementUsage.Color, 1),
        new VertexElement(40, VertexElementFormat.Byte4, VertexElementUsage.TextureCoordinate, 1),
        new VertexElement(44, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0));

    // The quad's corners: a corner number and its UV
    private static readonly VertexDeclaration Corners = new(
        new VertexElement(0, VertexElementFormat.Single, VertexElementUsage.Position, 0),
        new VertexElement(4, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0));

    private readonly GameEffect effect;
    /// <summary>
    /// Bound by position to slots A through D in Draw, and disposed with this pass.
    /// </summary>
    private readonly IReadOnlyList<Texture3D> sheets;
    private readonly VertexBuffer quad;
    private readonly IndexBuffer indices;
    /// <summary>
    /// One record per particle in the Records layout, 56 bytes each; its capacity of 32 768 caps
    /// how many particles one Draw can show.
    /// </summary>
    private readonly DynamicVertexBuffer records;

    public ParticlePass(
        GraphicsDevice device,
        GameEffect effect,
        IReadOnlyList<Texture3D> sheets)
    {
        // Draw reads indices 0 to 3, so any other count would fail there or leave sheets unbound.
        if (sheets.Count != 4)
        {
            throw new ArgumentException(
                "the particles need four sprite sheets", nameof(sheets));
        }
        // A parameter the effect lacks would draw nothing, silently.
        FnaEffectParameters parameters = new(effect.Effect);
        string[] missing = Parameters.Where(name => !parameters.Contains(name))
            .ToArray();
        if (missing.Length > 0)
        {
            throw new InvalidDataException(
                "the particle effect has no parameter " + string.Join(", ", missing));
        }
        this.effect = effect;
        this.sheets = sheets;
        quad = new VertexBuffer(device, Corners, 4, BufferUsage.WriteOnly);
        try
        {
            // Each row is a corner number and its UV: corner 0 at (1,1), 1 at (0,1), 2 at (0,0), 3
            // at (1,0).
            quad.SetData(new float[]
            {
                0, 1, 1,
                1, 0, 1,
                2, 0, 0,
                3, 1, 0,
            });
            indices = new IndexBuffer(device, IndexElementSize.SixteenBits,
                6, BufferUsage.WriteOnly);
            // Two triangles, 0-1-2 and 0-2-3, share the diagonal 0-2 to cover the quad.
            indices.SetData(new short[] { 0, 1, 2, 0, 2, 3 });
            records = new DynamicVertexBuffer(device, Records, 32 * 1024,
                BufferUsage.WriteOnly);
        }
        catch
        {
            // what was made so far goes; the index buffer may not exist yet
            quad.Dispose();
            // If the IndexBuffer constructor throws, the field was never assigned, hence the null
            // check; records is made last and needs no cleanup here.
            indices?.Dispose();
            throw;
        }
    }

    public void Draw(
        GraphicsDevice device,
        ParticlePool pool,
        Matrix view,
        Matrix projection,
        Texture2D depth)
    {
        // LastActive 99 gives 100 instances; LastActive 40 000 is capped at 32 768; a LastActive
        // below zero draws nothing.
        int instances = Math.Min(pool.LastActive + 1, records.VertexCount);
        if (instances <= 0)
        {
            return;
        }
        // Discarded: the ceiling is fixed and the record order is the slots'
        records.SetData(pool.Records, 0, instances, SetDataOptions.Discard);
        FnaEffectParameters parameters = new(effect.Effect);
        parameters.SetValue("View", view);
        parameters.SetValue("Projection", projection);
        parameters.SetValue("DestinationDimensions", new Vector2(
            float.PositiveInfinity));
        parameters.SetValue("DepthTexture", depth);
        parameters.SetValue("SpritesA", sheets[0]);
        parameters.SetValue("SpritesB", sheets[1]);
        parameters.SetValue("SpritesC", sheets[2]);
        parameters.SetValue("SpritesD", sheets[3]);
        // Culling off, the depth buffer neither tested nor written; the
        // effect is handed the depth texture instead.
        device.BlendState = ParticleBlend;
        device.DepthStencilState = DepthStencilState.None;
        device.RasterizerState = RasterizerState.CullNone;
        // Stream 0 supplies the quad's corners per vertex; stream 1 steps one record per instance.
        device.SetVertexBuffers(
            new VertexBufferBinding(quad),
            new VertexBufferBinding(records, 0, 1));
        device.Indices = indices;
        foreach (EffectPass pass in effect.Effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            // Four quad vertices from vertex 0, two triangles from index 0, repeated once per
            // instance.
            device.DrawInstancedPrimitives(PrimitiveType.TriangleList,
                0, 0, 4, 0, 2, instances);
        }
    }

    public void Dispose()
    {
        quad.Dispose();
        indices.Dispose();
        records.Dispose();
        // The pass owns the sheets: callers must not dispose or use them after this.
        foreach (Texture3D sheet in sheets)
        {
            sheet.Dispose();
        }
    }

    // The source added whole, the destination scaled by the source's alpha
    private static readonly BlendState ParticleBlend = new()
    {
        ColorSourceBlend = Blend.One,
        ColorDestinationBlend = Blend.SourceAlpha,
        AlphaSourceBlend = Blend.One,
        AlphaDestinationBlend = Blend.SourceAlpha,
    };

    /// <summary>
    /// Checked by the constructor, so every SetValue name in Draw exists on the effect.
    /// </summary>
    private static readonly string[] Parameters =
    [
        "View", "Projection", "DestinationDimensions", "DepthTexture",
        "SpritesA", "SpritesB", "SpritesC", "SpritesD",
    ];
}
