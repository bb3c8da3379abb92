/*
 * Builds two fixed meshes once, a unit sphere and a two-sided wall, uploads them to GPU buffers,
 * and draws every shield picture with one of them through the shield effect's Sphere or Wall
 * technique. The constructor checks the effect's techniques and parameters before any buffer is
 * made. Draw writes the per-frame values once, then for each shield picks a mesh and a technique
 * and writes that shield's transform, tint, noise offsets and ripples. Dispose frees only the four
 * buffers and leaves the effect and noise texture to whoever passed them in.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Engine.Threading;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// Draws the shields behind a shield spell: a sphere around a mage or a wall, each carrying the
/// ripples where the spell was struck. They are blended additively over what is already drawn and
/// read the depth map, so <see cref="Draw"/> sets its own blend, depth and rasterizer states.
/// </summary>
public sealed class ShieldDrawing : IDisposable
{
    /// <summary>
    /// One-plus-one blending for colour and alpha only adds light. Overlapping shields therefore
    /// give the same result whatever order they are drawn in.
    /// </summary>
    static readonly BlendState Adding = new ()
    {
        ColorSourceBlend = Blend.One, ColorDestinationBlend = Blend.One,
        AlphaSourceBlend = Blend.One, AlphaDestinationBlend = Blend.One,
    };
    private readonly GameEffect effect;
    private readonly Texture2D noise;
    private readonly (VertexBuffer Vertices, IndexBuffer Indices) sphere, wall;
    private readonly EffectTechnique sphereTechnique, wallTechnique;

    /// <summary>
    /// Ripples a shield picture carries and the shield effect is sized for.
    /// </summary>
    public const int Ripples = 16;

    public ShieldDrawing (GraphicsDevice device, GameEffect effect, Texture2D noise)
    {
        ArgumentNullException.ThrowIfNull (device);
        this.effect = effect ?? throw new ArgumentNullException (nameof (effect));
        this.noise = noise ?? throw new ArgumentNullException (nameof (noise));
        // Two techniques are the least needed, because indices 0 and 1 are the fallbacks when the
        // names Sphere or Wall are not found.
        if (effect.Effect.Techniques.Count < 2)
        {
            throw new InvalidDataException ("ShieldEffect has no Sphere and Wall techniques");
        }
        EffectTechnique sphereTechnique = effect.Effect.Techniques["Sphere"] ?? effect.Effect.Techniques[0];
        EffectTechnique wallTechnique = effect.Effect.Techniques["Wall"] ?? effect.Effect.Techniques[1];
        this.sphereTechnique = sphereTechnique;
        this.wallTechnique = wallTechnique;
        EffectChecks.Require (effect, "World", "View", "Projection", "Thickness", "ColorTint",
            "DamagePoints", "TextureScale", "Noise0Offset", "Noise1Offset", "Noise2Offset",
            "MinDotProduct", "Direction", "DepthMap", "NormalMap");
        // Draw writes each shield's 16 ripples with one SetValue, so the effect's array must hold
        // at least that many elements.
        if (effect.Effect.Parameters["DamagePoints"].Elements.Count < Ripples)
        {
            throw new InvalidDataException (
                $"ShieldEffect's DamagePoints holds fewer than {Ripples} ripples");
        }
        // If the wall upload throws, the object is never built and Dispose never runs. The catch
        // below therefore frees the sphere's buffers itself.
        this.sphere = Upload (device, Sphere());
        try
        {
            this.wall = Upload (device, Wall());
        }
        catch
        {
            this.sphere.Vertices.Dispose();
            this.sphere.Indices.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The unit latitude-longitude sphere the Sphere technique warps; each normal is its position.
    /// </summary>
    public static (VertexPositionNormalTexture[] Vertices, ushort[] Indices) Sphere()
    {
        // There are 65 columns of 31 rows, 2015 vertices. Column 64 repeats column 0 at u = 2π, so
        // the seam gets its own texture u of 1.
        VertexPositionNormalTexture[] vertices = new VertexPositionNormalTexture[65 * 31];
        for (int i = 0; i < 65; i++)
        {
            float u = MathF.Tau * i / 64;
            for (int j = 0; j < 31; j++)
            {
                // Latitude never reaches the poles: j = 0 gives about −1.38 rad and j = 30 about
                // 1.56 rad. The shell is open at both ends, with a wider gap at the bottom, and
                // texture v runs from 0 to 30/32.
                float v = -MathF.PI / 2 + MathF.PI * (j + 1.9f) / 32;
                Vector3 point = new (MathF.Cos (u) * MathF.Cos (v), MathF.Sin (v), MathF.Sin (u) * MathF.Cos (v));
                vertices[i * 31 + j] = new VertexPositionNormalTexture (point, point, new Vector2 (i / 64f, j / 32f));
            }
        }
        List<ushort> indices = new();
        for (int i = 0; i < 64; i++)
        {
            for (int j = 0; j < 30; j++)
            {
                int a = i * 31 + j;
                // Each grid cell becomes two triangles. The largest index is 63·31 + 29 + 32 =
                // 2014, which fits a ushort; 64·30 cells give 11520 indices.
                indices.AddRange (new ushort[] { (ushort) (a + 31), (ushort) (a + 1), (ushort) a, (ushort) (a + 31), (ushort) (a + 31 + 1), (ushort) (a + 1) });
            }
        }
        return (vertices, indices.ToArray());
    }

    /// <summary>
    /// The two-sided wall the Wall technique warps: on each side three shrinking rings around a
    /// centre point.
    /// </summary>
    public static (VertexPositionNormalTexture[] Vertices, ushort[] Indices) Wall()
    {
        (Vector3 Position, Vector2 Normal)[] ring = new (Vector3 Position, Vector2 Normal)[40];
        // z runs from −1 (i = 0) to about 0.988 (i = 19). The bulge is 0 at z = −1, so the first
        // 20 points trace the top arc and the mirrored 20 trace the bottom arc back. Together they
        // outline a 40-point oval up to 12 wide and 6 tall.
        for (int i = 0; i < 20; i++)
        {
            float z = -MathF.Cos (MathF.PI * i / 20);
            float bulge = MathF.Pow (1 - z * z, .15f);
            Vector2 normal = Vector2.Normalize (new Vector2 (z, bulge));
            ring[i] = (new Vector3 (0, 3 * bulge, 6 * z), normal);
            ring[i + 20] = (new Vector3 (0, -3 * bulge, -6 * z), -normal);
        }
        List<VertexPositionNormalTexture> vertexes = new();
        foreach (Vector3 flip in new[] { Vector3.UnitX, -Vector3.UnitX })
        {
            // Each side gets three copies of the ring, at scales 1, .666 and .333, pushed out
            // along x by a growing thickness. The 2D profile normal, scaled the same way, is
            // stored as the texture coordinate.
            foreach ((float scale, float thickness) in new[] { (1f, 0f), (.666f, .1332f), (.333f, .18f) })
            {
                vertexes.AddRange (ring.Select (o => new VertexPositionNormalTexture (
                    new Vector3 (thickness * flip.X, o.Position.Y * scale, o.Position.Z * scale),
                    Vector3.UnitX * flip.X, o.Normal * scale)));
            }
            // The centre vertex closes each side. The first side uses vertices 0–120 with its
            // centre at 120, and the second uses 121–241 with its centre at 241.
            vertexes.Add (new VertexPositionNormalTexture (new Vector3 (.2f * flip.X, 0, 0), Vector3.UnitX * flip.X, default));
        }
        List<ushort> indices = new();
        // Front side: two strips join rings 0–40 and 40–80, then a fan runs from ring 80 to centre
        // 120. That makes five triangles per step, and j wraps 39 back to 0.
        for (int i = 0; i < 40; i++)
        {
            int j = (i + 1) % 40;
            indices.AddRange (Ushorts (
                i, i + 40, j, i + 40, j + 40, j, i + 40, i + 80, j + 40, i + 80, j + 80, j + 40, i + 80, 120, j + 80));
        }
        // The same pattern is offset by 121 with its winding reversed, so culling keeps each face
        // only when seen from its own side. The wall totals 1200 indices.
        for (int i = 0; i < 40; i++)
        {
            int j = (i + 1) % 40;
            indices.AddRange (Ushorts (
                121 + i, 121 + j, 161 + i, 161 + i, 121 + j, 161 + j, 161 + i, 161 + j, 201 + i, 201 + i, 161 + j, 201 + j, 201 + i, 201 + j, 241));
        }
        return (vertexes.ToArray(), indices.ToArray());
    }

    /// <summary>
    /// Every index passed here is at most 241, so the casts never truncate.
    /// </summary>
    private static IEnumerable<ushort> Ushorts (params int[] values) => values.Select (v => (ushort) v);

    /// <summary>
    /// If data upload or index-buffer creation throws, whatever buffers exist are disposed before
    /// the exception is rethrown.
    /// </summary>
    private static (VertexBuffer, IndexBuffer) Upload (GraphicsDevice device, (VertexPositionNormalTexture[] Vertices, ushort[] Indices) mesh)
    {
        VertexBuffer vertices = new (device, VertexPositionNormalTexture.VertexDeclaration, mesh.Vertices.Length, BufferUsage.WriteOnly);
        IndexBuffer? indices = null;
        try
        {
            vertices.SetData (mesh.Vertices);
            indices = new IndexBuffer (device, IndexElementSize.SixteenBits, mesh.Indices.Length, BufferUsage.WriteOnly);
            indices.SetData (mesh.Indices);
            return (vertices, indices);
        }
        catch
        {
            vertices.Dispose();
            indices?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Draw <paramref name="shields"/> over the finished scene, reading <paramref name="depth"/>.
    /// </summary>
    public void Draw (GraphicsDevice device, IReadOnlyList<ShieldPicture> shields, GlobalEffectValues globals, Texture2D depth)
    {
        ArgumentNullException.ThrowIfNull (device);
        ArgumentNullException.ThrowIfNull (shields);
        ArgumentNullException.ThrowIfNull (globals);
        // With no shields, no device state is changed.
        if (shields.Count == 0)
        {
            return;
        }

        device.BlendState = Adding;
        // No depth test or write happens; the scene's depth reaches the effect only through the
        // DepthMap texture.
        device.DepthStencilState = DepthStencilState.None;

        FnaEffectParameters parameters = new FnaEffectParameters (effect.Effect);
        parameters.SetValue ("View", globals.View);
        parameters.SetValue ("Projection", globals.Projection);
        parameters.SetValue ("Thickness", 0.2f);
        parameters.SetValue ("NormalMap", noise);
        parameters.SetValue ("DepthMap", depth);

        EffectParameter damagePoints = effect.Effect.Parameters["DamagePoints"];

        // Shields with Fade ≤ 0 or a ripple count other than exactly 16 are skipped without error.
        foreach (ShieldPicture shield in shields.Where (static s => s.Fade > 0 && s.Ripples.Length == Ripples))
        {
            (VertexBuffer vertices, IndexBuffer indices) = shield.Form == ShieldForm.Wall ? wall : sphere;
            effect.Effect.CurrentTechnique = shield.Form == ShieldForm.Wall ? wallTechnique : sphereTechnique;
            parameters.SetValue ("World", shield.World);
            // Fade becomes the tint's alpha.
            parameters.SetValue ("ColorTint", new Vector4 (shield.Colour, shield.Fade));
            parameters.SetValue ("TextureScale", new Vector2 (shield.TextureScale));
            parameters.SetValue ("Noise0Offset", shield.Noise0);
            parameters.SetValue ("Noise1Offset", shield.Noise1);
            parameters.SetValue ("Noise2Offset", shield.Noise2);
            parameters.SetValue ("MinDotProduct", shield.MinDot);
            parameters.SetValue ("Direction", shield.Direction);
            damagePoints.SetValue (shield.Ripples);

            device.SetVertexBuffer (vertices);
            device.Indices = indices;
            foreach (EffectPass pass in effect.Effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // The rasterizer is set after each pass's Apply, so it is in place for the draw.
                // The triangle count is IndexCount / 3: 3840 for the sphere and 400 for the wall.
                device.RasterizerState = RasterizerState.CullCounterClockwise;
                device.DrawIndexedPrimitives (PrimitiveType.TriangleList, 0, 0,
                    vertices.VertexCount, 0, indices.IndexCount / 3);
            }
        }
        // Only culling is reset here; the additive blend and disabled depth remain set for
        // whatever draws next.
        device.RasterizerState = RasterizerState.CullNone;
    }

    public void Dispose()
    {
        this.sphere.Vertices.Dispose();
        this.sphere.Indices.Dispose();
        this.wall.Vertices.Dispose();
        this.wall.Indices.Dispose();
    }
}
