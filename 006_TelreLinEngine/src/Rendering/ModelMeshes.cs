using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content.PolygonHead;
using TelreLin.Content.Xna;
using TelreLin.Content.Xnb;
using TelreLin.Content.XnAnimation;

namespace TelreLin.Engine.Rendering;

/// <summary>The meshes a model content holds, as the batches a level draws.</summary>
/// <remarks>
/// Nothing here touches the device: each batch carries its own vertex and
/// index bytes, and the device's buffers are made where it is drawn.
/// </remarks>
public static class ModelMeshes
{
    /// <summary>The model, as its root object and its shared resources.</summary>
    /// <remarks>
    /// The root is a <see cref="ModelContent"/> or a
    /// <see cref="SkinnedModelContent"/>: the skinned one's meshes are drawn
    /// under the identity, the plain one's under their parent bone's absolute
    /// transform. Everything else is refused.
    /// </remarks>
    public static IReadOnlyList<LevelBatch> ForModel(XnbContent file)
    {
        ArgumentNullException.ThrowIfNull(file);
        return ForModel(file.Root, file.SharedResources);
    }

    /// <summary>The model, as its root object and its shared resources.</summary>
    public static IReadOnlyList<LevelBatch> ForModel(
        object? root,
        IReadOnlyList<object?> shared)
    {
        // A SkinnedModelContent is matched only when the root is not a plain ModelContent, and
        // anything that is neither type is refused with its type name.
        ArgumentNullException.ThrowIfNull(shared);
        (ModelContent? model, bool skinned) = (root as ModelContent,
            root as SkinnedModelContent) switch
        {
            (ModelContent m, _) => (m, false),
            (_, SkinnedModelContent s) => (s.Model, true),
            _ => throw new InvalidDataException("not a model: " +
                (root?.GetType().Name ?? "null")),
        };
        // A skinned root whose own model is null yields no batches rather than an error.
        if (model is null)
        {
            return Array.Empty<LevelBatch>();
        }
        // Computed once and shared by every mesh; only unskinned meshes read it.
        Matrix[] bones = AbsoluteBoneTransforms(model);
        return model.Meshes
            .SelectMany(mesh => MeshBatches(model, mesh,
                // A skinned mesh is placed by its bones when drawn.
                skinned ? Matrix.Identity : MeshWorld(mesh, bones), shared))
            .ToArray();
    }

    /// <summary>
    /// The unsigned compare refuses a negative parent as well as one past the end. A mesh with no
    /// parent is placed at the identity.
    /// </summary>
    private static Matrix MeshWorld(ModelMeshContent mesh, Matrix[] bones) =>
        mesh.ParentBone switch
        {
            { } parent when (uint)parent < (uint)bones.Length => bones[parent],
            { } parent => throw new InvalidDataException(
                $"mesh {mesh.Name}: parent bone {parent} of {bones.Length}"),
            null => Matrix.Identity,
        };

    /// <summary>The bones' absolute transforms, parents first.</summary>
    /// <remarks>
    /// A parent may stand anywhere in the bone list: each chain is climbed to
    /// its first resolved parent and composed downwards from there, every
    /// parent resolved before its children read it, and a parent chain may
    /// not loop.
    /// </remarks>
    public static Matrix[] AbsoluteBoneTransforms(ModelContent model)
    {
        ArgumentNullException.ThrowIfNull(model);
        int count = model.Bones.Count;
        Matrix[] absolute = new Matrix[count];
        byte[] mark = new byte[count];   // 0 unseen, 1 on the stack, 2 resolved
        Stack<int> chain = new();
        for (int start = 0; start < count; start++)
        {
            // Climb to the first parent of this chain already resolved — an
            // unresolved parent would be read as a zero matrix, silently.
            int bone = start;
            while (bone >= 0 && mark[bone] != 2)
            {
                // A bone met again while still on the stack means the chain leads back to itself.
                if (mark[bone] == 1)
                {
                    throw new InvalidDataException("model bones form a cycle");
                }
                mark[bone] = 1;
                chain.Push(bone);
                // The parent index is checked before the next turn of the loop uses it to index
                // the marks.
                bone = model.Bones[bone].Parent is { } parent
                    ? Parent(parent, count)
                    : -1;
            }
            // The stack pops the bone nearest the resolved ancestor first, so each parent's
            // absolute transform is written before its child reads it.
            while (chain.TryPop(out int b))
            {
                // Local first, then the parent's absolute. A child translated by (1,0,0) under a
                // parent translated by (0,2,0) lands at (1,2,0).
                absolute[b] = model.Bones[b].Parent is { } p
                    ? model.Bones[b].Transform * absolute[p]
                    : model.Bones[b].Transform;
                mark[b] = 2;
            }
        }
        return absolute;
    }

    /// <summary>
    /// The unsigned compare also catches negative parents in the same test.
    /// </summary>
    private static int Parent(int parent, int count) =>
        (uint)parent < (uint)count
            ? parent
            : throw new InvalidDataException(
                $"bone parent {parent} of {count} bones");

    private static (ExternalReference? Texture, Vector3 Tint, bool Additive)
        Material(object? effect) => effect switch
    {
        // Layer 1 blends into layer 0 under a mask; drawn without the mask,
        // the base layer stands for the surface.
        RenderDeferredEffectContent deferred
            => (deferred.Layer0.DiffuseTexture, deferred.Layer0.DiffuseColor, false),
        // Additive, its texture only where enabled.
        AdditiveEffectContent additive
            => (additive.TextureEnabled ? additive.Texture : null,
                additive.ColorTint, true),
        // A skinned mesh, its first diffuse map where enabled.
        SkinnedModelBasicEffectContent basic
            => (basic.DiffuseMap0Enabled ? basic.DiffuseMap0.External : null,
                basic.DiffuseColor, false),
        // A normal-mapped skin, its base map the diffuse one.
        SkinnedModelDeferredNormalMappedEffectContent normalMapped
            => (normalMapped.DiffuseMap, normalMapped.DiffuseColor, false),
        // A plain diffuse map; the rest draw untextured and untinted.
        BasicEffectContent basic
            => (basic.Texture, basic.DiffuseColor, false),
        _ => (null, Vector3.One, false),
    };

    /// <summary>One mesh's batches, its parts in order.</summary>
    /// <remarks>
    /// Every part is a batch: a part addresses its own index range, so the
    /// mesh's buffers are cut per part and the batch draws its PRIMITIVES,
    /// not its index count. The effect is resolved from the shared resources —
    /// a liquid or lava one is omitted here, its own pass's.
    /// </remarks>
    public static IReadOnlyList<LevelBatch> MeshBatches(
        ModelContent model,
        ModelMeshContent mesh,
        Matrix world,
        IReadOnlyList<object?> shared)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(shared);
        List<LevelBatch> batches = new();
        // A mesh lacking either buffer has nothing to draw and gives no batches.
        if (mesh.VertexBuffer is null || mesh.IndexBuffer is null)
        {
            return batches;
        }
        // The bounds transform with the world — position under the matrix,
        // radius under the length of all three axes together, which never
        // falls short of the greatest scale. ONE box serves all the batches
        // of the mesh.
        Vector3 center = Vector3.Transform(mesh.Bounds.Center, world);
        // A uniform scale of 2 gives sqrt(4+4+4) ≈ 3.46, so a radius of 1 becomes about 3.46. That
        // is larger than the true 2, but never smaller.
        float scale = MathF.Sqrt(world.Right.LengthSquared()
            + world.Up.LengthSquared() + world.Backward.LengthSquared());
        BoundingBox bounds = BoundingBox.CreateFromSphere(new BoundingSphere(
            center, mesh.Bounds.Radius * scale));
        foreach (ModelMeshPartContent part in mesh.Parts)
        {
            // A part with no triangles is skipped, not refused.
            if (part.PrimitiveCount <= 0)
            {
                continue;
            }
            if (part.NumVertices <= 0)
            {
                throw new InvalidDataException(
                    $"mesh {mesh.Name}: {part.PrimitiveCount} triangles over " +
                    "no vertices");
            }
            if (part.VertexDeclarationIndex < 0
                || part.VertexDeclarationIndex >= model.VertexDeclarations.Count)
            {
                throw new InvalidDataException(
                    $"mesh {mesh.Name}: vertex declaration " +
                    $"{part.VertexDeclarationIndex} of " +
                    $"{model.VertexDeclarations.Count}");
            }
            // The unsigned compare also refuses a negative slot. A part with no effect slot falls
            // to the untextured, untinted default.
            object? effect = part.Effect is { } slot
                ? (uint)slot.Index < (uint)shared.Count
                    ? shared[slot.Index]
                    : throw new InvalidDataException(
                        $"mesh {mesh.Name}: effect {slot.Index} of " +
                        $"{shared.Count} shared resources")
                : null;
            if (effect is RenderDeferredLiquidEffectContent or LavaEffectContent)
            {
                continue;
            }
            VertexDeclarationContent declaration =
                model.VertexDeclarations[part.VertexDeclarationIndex];
            (ExternalReference? texture, Vector3 tint, bool additive) =
                Material(effect);
            VertexElement[] elements = VertexLayouts.Basic(declaration);
            bool normals = elements.Any(element =>
                element.VertexElementUsage == VertexElementUsage.Normal);
            bool textured = elements.Any(element =>
                element.VertexElementUsage == VertexElementUsage.TextureCoordinate);
            // The products are taken in long so a large start or count cannot overflow int. With
            // 16-bit indices, StartIndex 30 and 10 triangles take bytes 60 to 120.
            byte[] indices = Slice(mesh.IndexBuffer.Data,
                (long)part.StartIndex * IndexSize(mesh.IndexBuffer),
                part.PrimitiveCount * 3L * IndexSize(mesh.IndexBuffer),
                mesh.Name);
            // This is checked before the batch is added, so one bad part refuses the whole mesh.
            // The indices are taken relative to the part's own vertex slice, which begins at
            // BaseVertex.
            CheckIndices(indices, mesh.IndexBuffer.Is16Bit,
                part.NumVertices, mesh.Name);
            batches.Add(new LevelBatch(
                // The part's own range in the mesh's buffer: its vertex base
                // past the stream offset, its slice of the mesh's vertices.
                // A range past the buffer's end is refused here.
                Slice(mesh.VertexBuffer.Data,
                    part.StreamOffset + (long)part.BaseVertex * declaration.Stride,
                    (long)part.NumVertices * declaration.Stride,
                    mesh.Name),
                declaration.Stride,
                part.NumVertices,
                declaration,
                // The part's slice of the mesh's own index buffer: its index
                // range, its primitives the triangles under it.
                indices,
                mesh.IndexBuffer.Is16Bit,
                0, part.PrimitiveCount,
                bounds,
                texture,
                tint,
                additive,
                normals,
                textured)
            {
                World = world,
                Material = effect,
            });
        }
        return batches;
    }

    private static int IndexSize(IndexBufferContent indices) =>
        indices.Is16Bit ? 2 : 4;

    /// <summary>Each vertex index addresses a vertex of its part.</summary>
    /// <remarks>
    /// A part's indices are checked against its own vertices, so a file that
    /// indexes past them is refused here, naming the mesh, rather than read
    /// past the buffer when drawn.
    /// </remarks>
    internal static void CheckIndices(
        byte[] indices,
        bool is16Bit,
        int vertices,
        string mesh)
    {
        int width = is16Bit ? 2 : 4;
        // Trailing bytes shorter than one index are not read.
        for (int offset = 0; offset + width <= indices.Length; offset += width)
        {
            uint index = is16Bit
                ? BitConverter.ToUInt16(indices, offset)
                : BitConverter.ToUInt32(indices, offset);
            if (index >= (uint)vertices)
            {
                throw new InvalidDataException(
                    $"mesh {mesh}: index {index} beyond its {vertices} vertices");
            }
        }
    }

    /// <summary>The sub-range of bytes, refusing a declaration that overruns.</summary>
    private static byte[] Slice(byte[] data, long start, long length, string mesh)
    {
        // The sum is done in long, so it cannot wrap. Once it passes, both values fit the
        // int-length buffer and the casts below cannot truncate.
        if (start < 0 || length < 0 || start + length > data.Length)
        {
            throw new InvalidDataException(
                $"mesh {mesh}: range {start}+{length} outside its " +
                $"{data.Length}-byte buffer");
        }
        return data.AsSpan((int)start, (int)length).ToArray();
    }
}
