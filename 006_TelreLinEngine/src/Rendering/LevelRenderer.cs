using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using TelreLin.Content.PolygonHead;
using TelreLin.Content.Xna;

namespace TelreLin.Engine.Rendering;

/// <summary>
///     Level geometry ready to draw through <see cref="MeshRenderer" />.
/// </summary>
/// <param name="VertexData">root's vertex buffer, as-is</param>
/// <param name="Stride">bytes per vertex</param>
/// <param name="VertexCount">vertex count</param>
/// <param name="Declaration">vertex element layout</param>
/// <param name="IndexData">root's index buffer, as-is</param>
/// <param name="Is16BitIndices">16-bit indices when true, otherwise 32-bit</param>
/// <param name="StartIndex">first triangle's first index within <paramref name="IndexData" /></param>
/// <param name="PrimitiveCount">triangles drawn</param>
/// <param name="Bounds">bounds of the drawn triangles</param>
/// <param name="DiffuseTexture">diffuse texture reference</param>
/// <param name="DiffuseColor">diffuse tint</param>
/// <param name="Additive">additive effects (sky)</param>
/// <param name="HasNormal">vertices carry a normal</param>
/// <param name="HasUv">vertices carry a texture coordinate</param>
/// <remarks>Default world is identity, the level root instance.</remarks>
public sealed record LevelBatch(byte[] VertexData, int Stride, int VertexCount,
    VertexDeclarationContent Declaration, byte[] IndexData, bool Is16BitIndices,
    int StartIndex, int PrimitiveCount, BoundingBox Bounds,
    ExternalReference? DiffuseTexture, Vector3 DiffuseColor, bool Additive,
    bool HasNormal, bool HasUv) {
    /// <summary>
    ///     World transform. Defaults to identity.
    /// </summary>
    public Matrix World { get; init; } = Matrix.Identity;

    /// <summary>
    ///     Part material for flat shading.
    /// </summary>
    public object? Material { get; init; }

    /// <summary>
    ///     Part index for per part flat shading.
    /// </summary>
    public int Part { get; init; } = -1;

    /// <summary>
    ///     Liquid index. Defaults to -1.
    /// </summary>
    public int Liquid { get; init; } = -1;

    /// <summary>
    ///     Simulation time the water froze.
    /// </summary>
    public float FreezeStart { get; init; }
}

/// <summary>
///     Builds <see cref="LevelBatch" /> values from a bi-tree.
/// </summary>
public static class LevelGeometry {
    /// <summary>
    ///     Builds a batch for every renderable root. Roots not visible are skipped.
    ///     Invisible meshes may exist to provide collision triangles only.
    /// </summary>
    /// <exception cref="InvalidDataException">a root indexes its vertex or index buffer out of range</exception>
    public static IReadOnlyList<LevelBatch> Batches(BiTreeModelContent geometry) {
        ArgumentNullException.ThrowIfNull(geometry);

        var batches = new List<LevelBatch>();
        foreach (var root in geometry.Roots) {
            // Hidden roots may carry collision triangles only. Skipping null layout or buffers
            // here is what lets Check and the batch constructor dereference them.
            if (!root.Visible || root.NumVertices == 0 || root.Declaration is null ||
                root.VertexBuffer is null || root.IndexBuffer is null) continue;

            // Check runs before the zero-triangle skip, so a corrupt root throws even when it
            // would draw nothing. Its null-forgiving buffer accesses rely on the filter above.
            Check(root);
            // Additive effects with textures disabled draw with tint only. Unknown effects get no
            // texture and a white tint.
            var (texture, color, additive) = root.Effect switch {
                RenderDeferredEffectContent deferred => (deferred.Layer0.DiffuseTexture,
                    deferred.Layer0.DiffuseColor, false),
                AdditiveEffectContent additiveEffect => (additiveEffect.TextureEnabled
                    ? additiveEffect.Texture : null, additiveEffect.ColorTint, true),
                _ => (null, Vector3.One, false)
            };

            if (root.Tree.PrimitiveCount == 0) continue;

            // HasNormal and HasUv come from whether the basic layout has a Normal or
            // TextureCoordinate element.
            var elements = VertexLayouts.Basic(root.Declaration);
            batches.Add(new LevelBatch(root.VertexBuffer.Data, root.VertexStride,
                root.NumVertices, root.Declaration, root.IndexBuffer.Data,
                root.IndexBuffer.Is16Bit, root.Tree.StartIndex, root.Tree.PrimitiveCount,
                root.Tree.Bounds, texture, color, additive,
                HasNormal: elements.Any(e => e.VertexElementUsage == VertexElementUsage.Normal),
                HasUv: elements.Any(e => e.VertexElementUsage == VertexElementUsage.TextureCoordinate)) {
                Material = root.Effect
            });
        }

        return batches;
    }

    /// <summary>
    ///     Bounds to frame the level. The union of the non-additive batches, or of all batches when every one is additive.
    /// </summary>
    /// <returns>default (zero size) when there are no batches</returns>
    public static BoundingBox FramingBounds(IReadOnlyList<LevelBatch> batches) {
        ArgumentNullException.ThrowIfNull(batches);

        // Additive batches such as the sky are left out so they do not stretch the framing bounds.
        // They are used only when nothing else exists.
        var solid = batches.Where(b => !b.Additive).Select(b => b.Bounds).ToList();
        var bounds = solid.Count > 0 ? solid : batches.Select(b => b.Bounds).ToList();
        // Aggregate without a seed throws on an empty list, so the empty case returns first.
        if (bounds.Count == 0) return default;

        return bounds.Aggregate(BoundingBox.CreateMerged);
    }

    // a root drawing out of its index or vertex buffer is a corrupt level
    private static void Check(BiTreeRootContent root) {
        var indexBytes = root.IndexBuffer!.Is16Bit ? 2 : 4;
        // Integer division drops a trailing partial index. For example, 11 bytes of 16-bit data
        // count as 5 indices.
        var indices = root.IndexBuffer.Data.Length / indexBytes;
        // The long cast keeps PrimitiveCount * 3 from overflowing int. For example, StartIndex 6
        // with 10 triangles needs 36 indices, so a buffer of 35 throws.
        if (root.Tree.StartIndex < 0 || root.Tree.PrimitiveCount < 0 ||
            root.Tree.StartIndex + (long) root.Tree.PrimitiveCount * 3 > indices)
            throw new InvalidDataException($"a level batch draws {root.Tree.PrimitiveCount} triangles from index {root.Tree.StartIndex} of {indices}");

        // This uses a long product for the same overflow reason. For example, 100 vertices of 32
        // bytes need at least 3200 bytes, and extra bytes are allowed.
        if ((long) root.NumVertices * root.VertexStride > root.VertexBuffer!.Data.Length)
            throw new InvalidDataException($"a level batch has {root.NumVertices} vertices of {root.VertexStride} bytes in {root.VertexBuffer.Data.Length} bytes");
    }
}

/// <summary>
///     The effect file's level values shared across draws for one camera.
/// </summary>
/// <param name="View">view matrix</param>
/// <param name="Projection">projection matrix</param>
/// <param name="CameraPosition">world space camera position</param>
/// <param name="EyeOfTheBeholder">POV spectator world position</param>
/// <param name="Time">seconds since the level loaded</param>
public sealed record GlobalEffectValues(Matrix View, Matrix Projection, Vector3 CameraPosition,
    Vector3 EyeOfTheBeholder, float Time) {
    /// <summary>
    ///     The <c>ViewProjection</c> the geometry and distortion shaders read.
    /// </summary>
    public Matrix ViewProjection => View * Projection;

    /// <summary>
    ///     The <c>InverseViewProjection</c> screen distortion unprojects the depth through.
    /// </summary>
    public Matrix InverseViewProjection => Matrix.Invert(ViewProjection);
}
