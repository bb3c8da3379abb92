/*
 * Decodes a level model from an XNB stream by reading every field in the exact order the file
 * stores it: a scene graph, a run of counted lists, ten optional collision slots, an optional
 * camera mesh, triggers, locators and a navigation mesh. Each list count is checked against the
 * bytes left before anything is allocated, and mesh indices are checked against their own vertex
 * or triangle counts. Animated parts recurse through ReadAnimatedPart with a depth counter. Any
 * corrupt value raises InvalidDataException rather than yielding partial content.
 */
using Microsoft.Xna.Framework;
using TelreLin.Content.PolygonHead;
using TelreLin.Content.Xna;
using TelreLin.Content.XnAnimation;
using TelreLin.Content.Xnb;
using System;
using System.Collections.Generic;
using System.IO;

namespace TelreLin.Content.Magicka;

/// <summary>
/// LevelModelReader: the static level stage, typed end to end.
/// </summary>
internal static class LevelModelReader
{
    /// <summary>
    /// Slots are positional: each one is preceded by a presence flag, so an absent slot stays null
    /// at its own index instead of shifting later slots down.
    /// </summary>
    private const int CollisionSlots = 10;

    /// <summary>
    /// The deepest part chain the reader will follow; a deeper one is treated as a corrupt
    /// file and fails loudly instead of exhausting the stack.
    /// </summary>
    public const int MaxPartDepth = 16;
    /// <summary>
    /// Minimum byte size per part, used for the count check on both the top-level part list and
    /// every part's child list.
    /// </summary>
    private const int MinPartSize = 37;
    private const ushort NoNeighbour = ushort.MaxValue;
    /// <summary>
    /// Three ushort vertex indices, three ushort neighbours, three floats and one byte: 6 × 2 + 3 ×
    /// 4 + 1 = 25 bytes per triangle.
    /// </summary>
    private const int NavTriangleSize = 25;

    /// <summary>
    /// The read order is the file layout. Moving any read shifts every field after it and misparses
    /// the rest of the stream.
    /// </summary>
    public static LevelModelContent Read(XnbContentReader r)
    {
        BiTreeModelContent sceneGraph = r.ReadObject<BiTreeModelContent>();

        // Top-level parts start at depth 0 for the nesting limit.
        var parts = r.ReadList(MinPartSize, x => ReadAnimatedPart(x, 0));
        var lights = r.ReadList(87, ReadLight);
        var effects = r.ReadList(30, ReadEffectPlacement);
        var physicsEntities = r.ReadList(65, x => new PhysicsEntityPlacement(x.ReadMatrix(), x.ReadString()));
        var liquids = r.ReadList(19, ReadLiquid);
        var forceFields = r.ReadList(56, ReadForceField);
        var collisionSlots = new CollisionMeshContent?[CollisionSlots];
        for (var i = 0; i < CollisionSlots; i++)
        {
            // A false flag consumes only the boolean, and the slot stays null.
            collisionSlots[i] = r.ReadBoolean() ? ReadCollisionMesh(r) : null;
        }

        var cameraMesh = r.ReadBoolean() ? ReadCollisionMesh(r) : null;
        var triggers = r.ReadList(41, x => new TriggerAreaContent(x.ReadString(), x.ReadVector3(), x.ReadVector3(), x.ReadQuaternion()));
        var locators = r.ReadList(69, ReadLocator);
        // Unlike a part's nav mesh, the level's nav mesh has no presence flag and is always read.
        var navMesh = ReadNavMesh(r);
        return new LevelModelContent(sceneGraph, parts, lights, effects, physicsEntities, liquids, forceFields, collisionSlots, cameraMesh,
            triggers, locators, navMesh);
    }

    private static LevelLightContent ReadLight(XnbContentReader r)
    {
        var name = r.ReadString();
        var position = r.ReadVector3();
        var direction = r.ReadVector3();
        var type = (LevelLightType)r.ReadInt32();
        var variation = (LightVariationType)r.ReadInt32();
        // Only the type is validated. Variation is cast and stored as read.
        if (!Enum.IsDefined(type))
        {
            throw new InvalidDataException($"light '{name}' has unsupported type {(int)type}");
        }
        // C# evaluates arguments left to right, so these reads follow the parameter order, which
        // must match the file's field order.
        return new LevelLightContent(name, position, direction, type, variation, r.ReadSingle(), r.ReadBoolean(), r.ReadSingle(),
            r.ReadSingle(), r.ReadVector3(), r.ReadVector3(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadInt32(), r.ReadBoolean());
    }

    private static VisualEffectPlacement ReadEffectPlacement(XnbContentReader r)
    {
        return new VisualEffectPlacement(r.ReadString(), r.ReadVector3(), r.ReadVector3(), r.ReadSingle(), r.ReadString());
    }

    private static LiquidContent ReadLiquid(XnbContentReader r)
    {
        var effect = r.ReadObject();
        // A null object also fails this pattern, so every liquid has one of the two accepted
        // effect types.
        if (effect is not (RenderDeferredLiquidEffectContent or LavaEffectContent))
        {
            throw new InvalidDataException($"liquid with effect {effect?.GetType().Name ?? "null"}");
        }
        return new LiquidContent(effect, r.ReadObject<VertexBufferContent>(), r.ReadObject<IndexBufferContent>(), r.ReadObject<VertexDeclarationContent>(),
            r.ReadNonNegative(), r.ReadNonNegative(), r.ReadNonNegative(), r.ReadBoolean(), r.ReadBoolean(), r.ReadBoolean());
    }

    private static ForceFieldContent ReadForceField(XnbContentReader r)
    {
        return new ForceFieldContent(r.ReadVector3(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
            r.ReadSingle(), r.ReadBoolean(), r.ReadExternalReference(), r.ReadSingle(), r.ReadObject<VertexBufferContent>(), r.ReadObject<IndexBufferContent>(),
            r.ReadObject<VertexDeclarationContent>(), r.ReadNonNegative(), r.ReadNonNegative(), r.ReadNonNegative());
    }

    private static LocatorContent ReadLocator(XnbContentReader r)
    {
        return new LocatorContent(r.ReadString(), r.ReadMatrix(), r.ReadSingle());
    }

    private static AnimatedLevelPartContent ReadAnimatedPart(XnbContentReader r, int depth)
    {
        // The check runs before anything is read. Depths 0 through 15 are accepted, so the 17th
        // level of a chain throws.
        if (depth >= MaxPartDepth)
        {
            throw new InvalidDataException($"animated level parts nested deeper than {MaxPartDepth}");
        }
        var name = r.ReadString();
        var affectShields = r.ReadBoolean();
        var model = r.ReadObject<ModelContent>();
        var meshSettings = r.ReadList(3, x => new MeshSetting(x.ReadString(), x.ReadBoolean(), x.ReadBoolean()));
        var liquids = r.ReadList(19, ReadLiquid);
        var locators = r.ReadList(69, ReadLocator);
        var duration = r.ReadSingle();
        var animation = XnAnimationReaders.ReadKeyframes(r);
        var effects = r.ReadList(30, ReadEffectPlacement);
        var partLights = r.ReadList(65, x => new PartLightAttachment(x.ReadString(), x.ReadMatrix()));
        // Collision and nav mesh each sit behind a presence flag. When the flag is false, nothing
        // further is consumed.
        var collision = r.ReadBoolean() ? ReadPartCollision(r) : null;
        var navMesh = r.ReadBoolean() ? ReadNavMesh(r) : null;
        // Children are read last and recursively, with depth increased by one.
        var children = r.ReadList(MinPartSize, x => ReadAnimatedPart(x, depth + 1));
        return new AnimatedLevelPartContent(name, affectShields, model, meshSettings, liquids, locators, duration, animation, effects,
            partLights, collision, navMesh, children);
    }

    private static PartCollisionContent ReadPartCollision(XnbContentReader r)
    {
        // The material is one byte. Any value without an enum member is rejected.
        var material = (CollisionMaterial)r.ReadByte();
        if (!Enum.IsDefined(material))
        {
            throw new InvalidDataException($"unknown collision material {(int)(byte)material}");
        }
        return new PartCollisionContent(material, ReadCollisionMesh(r));
    }

    /// <summary>
    /// A collision mesh, with every triangle checked against its own vertex list — the
    /// physics layer indexes them directly, so a bad one found here is an error, not a
    /// crash later.
    /// </summary>
    internal static CollisionMeshContent ReadCollisionMesh(XnbContentReader r)
    {
        // A missing vertex list is rejected before the triangles, which depend on its count.
        var vertices = r.ReadObject<IReadOnlyList<Vector3>>() ?? throw new InvalidDataException("collision mesh without a vertex list");
        var triangles = r.ReadList(12, x => new CollisionTriangle(x.ReadInt32(), x.ReadInt32(), x.ReadInt32()));
        foreach (var t in triangles)
        {
            // Indices are signed ints, so both bounds matter. With 4 vertices, -1 and 4 both fail.
            if (!InRange(t.I0, vertices.Count) || !InRange(t.I1, vertices.Count) || !InRange(t.I2, vertices.Count))
            {
                throw new InvalidDataException($"collision triangle {t} outside {vertices.Count} vertices");
            }
        }
        return new CollisionMeshContent(vertices, triangles);
    }

    private static NavMeshContent ReadNavMesh(XnbContentReader r)
    {
        // Each vertex is three floats, so the count is checked at 12 bytes per vertex.
        var vertices = new Vector3[CheckedU16(r, 12)];
        for (var i = 0; i < vertices.Length; i++)
        {
            vertices[i] = r.ReadVector3();
        }
        var cells = new NavTriangle[CheckedU16(r, NavTriangleSize)];
        for (var i = 0; i < cells.Length; i++)
        {
            var v0 = r.ReadUInt16();
            var v1 = r.ReadUInt16();
            var v2 = r.ReadUInt16();
            // Unsigned indices cannot be negative, so only the upper bound is checked.
            if (v0 >= vertices.Length || v1 >= vertices.Length || v2 >= vertices.Length)
            {
                throw new InvalidDataException($"nav triangle ({v0}, {v1}, {v2}) outside {vertices.Length} vertices");
            }
            // A neighbour equal to the sentinel becomes null.
            cells[i] = new NavTriangle(v0, v1, v2, Neighbour(r.ReadUInt16()), Neighbour(r.ReadUInt16()), Neighbour(r.ReadUInt16()),
                r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), (MovementProperties)r.ReadByte());
        }
        // Neighbours are checked in a second pass over the finished array. A null neighbour skips
        // the check, but any real index must be below the triangle count.
        foreach (var cell in cells)
        {
            if ((cell.NeighbourA is not null && cell.NeighbourA >= cells.Length) ||
                (cell.NeighbourB is not null && cell.NeighbourB >= cells.Length) ||
                (cell.NeighbourC is not null && cell.NeighbourC >= cells.Length))
            {
                throw new InvalidDataException($"nav triangle neighbour outside {cells.Length} triangles");
            }
        }
        return new NavMeshContent(vertices, cells);
    }

    /// <summary>
    /// The file marks the absent adjacency with the sentinel MaxValue.
    /// </summary>
    private static ushort? Neighbour(ushort value)
    {
        // Any other value, including 0, is kept as a real triangle index.
        return value == NoNeighbour ? null : value;
    }

    /// <summary>
    /// Reads a ushort and requires space for that many items of <paramref name="itemSize"/>
    /// bytes, so a corrupt count fails before any array is sized on it.
    /// </summary>
    private static int CheckedU16(XnbContentReader r, int itemSize)
    {
        var count = r.ReadUInt16();
        // The product is computed as a long. For example, 100 triangles need 2500 bytes, so with
        // 2000 bytes remaining the read throws.
        if ((long)count * itemSize > r.Remaining)
        {
            throw new InvalidDataException($"nav mesh count {count} exceeds the remaining {r.Remaining} bytes");
        }
        return count;
    }

    /// <summary>
    /// Half-open range: valid indices run from 0 to count - 1, so a count of 0 rejects every index.
    /// </summary>
    private static bool InRange(int index, int count) => index >= 0 && index < count;
}
