using System.Collections.Generic;

namespace TelreLin.Content.Xna;

/// <summary>
/// A validated, immutable representation of an XNA <c>Model</c> binary.
/// </summary>
/// <remarks>
/// Holds the model's bones (<see cref="ModelBoneContent"/>), its vertex declarations,
/// its meshes (<see cref="ModelMeshContent"/>) and the optional root bone index.
/// Sub-object references (vertex buffers, index buffers, effect parts) are represented
/// as parent-owned inline child records rather than independent XNA reader outputs.
/// </remarks>
public sealed record ModelContent(
    IReadOnlyList<ModelBoneContent> Bones,
    IReadOnlyList<VertexDeclarationContent> VertexDeclarations,
    IReadOnlyList<ModelMeshContent> Meshes,
    int? RootBone);
