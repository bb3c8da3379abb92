/*
 * Loads a capsule mesh from model content, uploads it to GPU vertex and index buffers, and draws
 * it once per visible capsule light over the normal and depth buffers. Capsule checks the model
 * and slices out the raw bytes of its first mesh part. Create checks the effect, calls Capsule,
 * and wraps the new buffers together with the effect. Draw binds that state once per call and sets
 * per-light parameters before each indexed draw. Dispose releases the buffers and the effect.
 */
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content.Xna;

namespace TelreLin.Engine.Rendering;

/// <summary>The capsule volume drawn for capsule lights.</summary>
public sealed class CapsuleLights : System.IDisposable
{
    public const string Mesh = "models/effects/Capsule";

    readonly GameEffect effect;
    readonly VertexBuffer vertices;
    readonly IndexBuffer indices;
    readonly int vertexCount;
    /// <summary>
    /// Vertex count and triangle count of the sliced part, passed unchanged to
    /// DrawIndexedPrimitives.
    /// </summary>
    readonly int primitives;

    CapsuleLights(GameEffect effect, VertexBuffer vertices, IndexBuffer indices, int vertexCount, int primitives)
    {
        this.effect = effect;
        this.vertices = vertices;
        this.indices = indices;
        this.vertexCount = vertexCount;
        this.primitives = primitives;
    }

    public GameEffect Effect => effect;
    /// <summary>
    /// Stride is 32 bytes (12 position, 12 normal, 8 texcoord), the same total that Capsule demands
    /// of the source declaration.
    /// </summary>
    static readonly VertexDeclaration Layout = new([
        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
        new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
        new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0)]);

    /// <summary>The first mesh part of a capsule model as its position, normal and
    /// texcoord vertices and a 16-bit list of triangles.</summary>
    public static (byte[] Vertices, int VertexCount, byte[] Indices, int Primitives) Capsule(ModelContent model)
    {
        System.ArgumentNullException.ThrowIfNull(model);

        // Rejects the model unless it has a first mesh with both buffers, 16-bit indices and a
        // first part, a declaration summing to 32 bytes (Vector3 counts 12, any other format 8),
        // and enough vertex bytes.
        if (model.Meshes is not [_, ..] meshes
            || meshes[0] is not { VertexBuffer: not null and var verticesOf, IndexBuffer: not null and var indicesOf } mesh
            || !indicesOf.Is16Bit || mesh.Parts is not [var part, ..]
            || model.VertexDeclarations[part.VertexDeclarationIndex].Elements.Sum(e
                => e.Format == VertexElementFormatXna31.Vector3 ? 12 : 8) != 32
            || verticesOf.Data.Length < part.StreamOffset + (part.BaseVertex + part.NumVertices) * 32)
        {
            throw new InvalidDataException("models/effects/Capsule is not a capsule of positions, normals and texture coordinates");
        }

        // Example: StreamOffset 0, BaseVertex 10 and NumVertices 100 give the byte range 320 to
        // 3520.
        var vertexBytes = part.StreamOffset + part.BaseVertex * 32;
        var indices = part.PrimitiveCount * 3;

        // Each index is 2 bytes, so StartIndex 6 with 50 triangles needs (6 + 150) * 2 = 312
        // bytes. The indices are copied unchanged, and the draw call uses base vertex 0, because
        // the vertex slice already begins at BaseVertex.
        if (indicesOf.Data.Length < (part.StartIndex + indices) * 2)
        {
            throw new InvalidDataException("models/effects/Capsule has too few indices");
        }

        return (verticesOf.Data[vertexBytes..(vertexBytes + part.NumVertices * 32)], part.NumVertices,
            indicesOf.Data[(part.StartIndex * 2)..((part.StartIndex + indices) * 2)], part.PrimitiveCount);
    }

    /// <summary>Moves a capsule model to the GPU.</summary>
    public static CapsuleLights Create(GraphicsDevice device, GameEffect effect, ModelContent capsule)
    {
        System.ArgumentNullException.ThrowIfNull(device);
        System.ArgumentNullException.ThrowIfNull(effect);
        // The effect is checked for every parameter name before any GPU buffer is allocated.
        EffectChecks.Require(effect, ["Length", "World", "Start", "End", "Radius", "DiffuseColor", "AmbientColor", "NormalMap", "DepthMap", "HalfPixel"]);
        var (vertexBytes, vertexCount, indexBytes, primitives) = Capsule(capsule);
        var vertices = new VertexBuffer(device, Layout, vertexCount, BufferUsage.WriteOnly);
        IndexBuffer indices = null;

        // If an upload or the index buffer constructor throws, the buffers made so far are
        // disposed and the exception is rethrown. On success the returned object owns the buffers
        // and the effect.
        try
        {
            vertices.SetData(vertexBytes);
            indices = new IndexBuffer(device, IndexElementSize.SixteenBits, indexBytes.Length / 2, BufferUsage.WriteOnly);
            indices.SetData(indexBytes);
            return new CapsuleLights(effect, vertices, indices, vertexCount, primitives);
        }
        catch
        {
            vertices.Dispose();
            indices?.Dispose();
            throw;
        }
    }

    /// <summary>Adds the lights' diffuse on top of the buffers.</summary>
    public void Draw(GraphicsDevice device, System.Collections.Generic.IReadOnlyList<CapsuleLighting> lights,
        BoundingFrustum view, Vector3 camera, Texture2D normal, Texture2D depth)
    {
        System.ArgumentNullException.ThrowIfNull(device);
        System.ArgumentNullException.ThrowIfNull(lights);

        // With no lights, no device state is changed.
        if (lights.Count == 0)
        {
            return;
        }

        device.BlendState = LightPass.LightBlend;
        // Blend and depth state are set once for all lights, with depth testing and depth writes
        // off.
        device.DepthStencilState = DepthStencilState.None;
        device.SetVertexBuffer(vertices);
        device.Indices = indices;

        var parameters = new FnaEffectParameters(effect.Effect);
        parameters.SetValue("NormalMap", normal);
        parameters.SetValue("DepthMap", depth);
        parameters.SetValue("HalfPixel", Vector2.Zero);
        effect.Effect.CurrentTechnique = effect.Effect.Techniques[0];

        foreach (var lighting in lights)
        {
            var length = Vector3.Distance(lighting.Start, lighting.End);
            var middle = (lighting.Start + lighting.End) / 2;

            // The negated comparison also skips a NaN radius. Example: Start (0,0,0), End (4,0,0)
            // and Radius 1 test a sphere at (2,0,0) with radius 5 against the frustum.
            if (!(lighting.Radius > 0) || !float.IsFinite(length)
                || !view.Intersects(new BoundingSphere(middle, length + lighting.Radius)))
            {
                continue;
            }

            parameters.SetValue("Length", length);
            parameters.SetValue("World", lighting.World);
            parameters.SetValue("Start", lighting.Start);
            parameters.SetValue("End", lighting.End);
            parameters.SetValue("Radius", lighting.Radius);
            parameters.SetValue("DiffuseColor", lighting.Diffuse);
            parameters.SetValue("AmbientColor", lighting.Ambient);

            foreach (var pass in effect.Effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // The rasterizer state is chosen for each pass from the camera position and the
                // same bounding sphere, after Apply.
                device.RasterizerState = LightPass.Cull(camera, middle, length + lighting.Radius);
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertexCount, 0, primitives);
            }
        }

        // Only the rasterizer state is reset. The blend and depth state set above stay on the
        // device.
        device.RasterizerState = RasterizerState.CullNone;
    }

    /// <summary>
    /// Disposes the effect given to Create as well as both buffers.
    /// </summary>
    public void Dispose()
    {
        vertices.Dispose();
        indices.Dispose();
        effect.Dispose();
    }
}
