/*
 * Immutable record pairing a collision material with its collision mesh.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

public sealed record PartCollisionContent(
    CollisionMaterial Material,
    CollisionMeshContent Mesh);
