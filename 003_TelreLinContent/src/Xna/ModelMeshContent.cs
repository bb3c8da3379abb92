using System.Collections.Generic;

using XnaBoundingSphere = Microsoft.Xna.Framework.BoundingSphere;

namespace TelreLin.Content.Xna;

/// <summary>
/// A single mesh within a <see cref="ModelContent"/>.
/// </summary>
/// <remarks>
/// Holds the mesh name, its optional parent bone index, its bounding sphere, the
/// vertex and index buffers it draws from, and its parts (<see cref="ModelMeshPartContent"/>).
/// </remarks>
public sealed record ModelMeshContent(
    string Name,
    int? ParentBone,
    XnaBoundingSphere Bounds,
    VertexBufferContent VertexBuffer,
    IndexBufferContent IndexBuffer,
    IReadOnlyList<ModelMeshPartContent> Parts);
