/*
 * Immutable records describing content data: material values and texture references for a skinned,
 * normal-mapped deferred effect, and a model made of roots that each hold vertex and index buffers
 * and a binary tree of nodes.
 */
using Microsoft.Xna.Framework;
using TelreLin.Content.Xna;
using System.Collections.Generic;

namespace TelreLin.Content.PolygonHead;

public sealed record SkinnedModelDeferredNormalMappedEffectContent(
    Vector3 DiffuseColor,
    float SpecularAmount,
    float SpecularPower,
    float EmissiveAmount,
    float NormalPower,
    ExternalReference DiffuseMap,
    ExternalReference MaterialMap,
    ExternalReference DamageMap,
    ExternalReference NormalMap,
    ExternalReference NormalDamageMap);

public sealed record BiTreeModelContent(IReadOnlyList<BiTreeRootContent> Roots);

/// <summary>
/// Each root holds its own buffers, declaration, effect and tree.
/// </summary>
public sealed record BiTreeRootContent(
    bool Visible,
    bool CastShadows,
    float Sway,
    float EntityInfluence,
    float GroundLevel,
    int NumVertices,
    int VertexStride,
    VertexDeclarationContent Declaration,
    VertexBufferContent VertexBuffer,
    IndexBufferContent IndexBuffer,
    object Effect,
    BiTreeNodeContent Tree);

/// <summary>
/// Recursive node: ChildA and ChildB are further nodes of this type, each with its own
/// PrimitiveCount, StartIndex and Bounds.
/// </summary>
public sealed record BiTreeNodeContent(
    int PrimitiveCount,
    int StartIndex,
    BoundingBox Bounds,
    BiTreeNodeContent ChildA,
    BiTreeNodeContent ChildB);
