namespace TelreLin.Content.Xna;

/// <summary>
/// A single effect part within a <see cref="ModelMeshContent"/>.
/// </summary>
/// <remarks>
/// Describes the vertex and index range the part draws, the index of its vertex
/// declaration in the parent <see cref="ModelContent.VertexDeclarations"/>, and an
/// optional reference to a shared effect resource.
/// </remarks>
public sealed record ModelMeshPartContent(
    int StreamOffset,
    int BaseVertex,
    int NumVertices,
    int StartIndex,
    int PrimitiveCount,
    int VertexDeclarationIndex,
    SharedResourceRef? Effect);
