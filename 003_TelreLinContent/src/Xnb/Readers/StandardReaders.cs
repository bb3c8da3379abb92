/*
 * Decodes the standard library's content types from an XNB stream into content records, through a
 * table that maps each reader type name to a decoding function. Each function pulls its fields
 * from the shared XnbContentReader in the exact order they were written, so reordering any read
 * shifts every later field. Nested values go back through ReadObject, which lets a model pull in
 * vertex declarations, buffers and tags through the same table. Counts, bone references, indices,
 * texture sizes and formats are range-checked as they are read, and any bad value throws
 * InvalidDataException.
 */
using Microsoft.Xna.Framework;
using TelreLin.Content.Xna;

namespace TelreLin.Content.Xnb.Readers;

/// <summary>
/// The standard library's type readers, keyed by their managed reader type names.
/// </summary>
internal static class StandardReaders
{
    /// <summary>The bone count below which a bone reference is one byte instead of four.</summary>
    private const int ByteBoneRefLimit = 255;

    /// <summary>The largest texture dimension the original graphics device creates.</summary>
    private const int MaxTextureSize = 16384;

    /// <summary>The largest mip level count accepted.</summary>
    private const int MaxMipLevels = 16;

    /// <summary>
    /// Lookups go by exact reader name, including generic arguments such as
    /// "ListReader&lt;Vector3&gt;", so a list of any other element type finds no entry here.
    /// </summary>
    public static IReadOnlyDictionary<string, XnbTypeReaderFunc> All { get; } =
        new Dictionary<string, XnbTypeReaderFunc>
        {
            ["StringReader"] = r => r.ReadString(),
            ["SingleReader"] = r => r.ReadSingle(),
            ["BooleanReader"] = r => r.ReadBoolean(),
            ["Vector3Reader"] = r => r.ReadVector3(),
            ["MatrixReader"] = r => r.ReadMatrix(),
            ["ExternalReferenceReader"] = r => r.ReadExternalReference(),
            ["ListReader<Vector3>"] = ReadVector3List,
            ["ListReader<String>"] = ReadStringList,
            ["DictionaryReader<String,Object>"] = ReadStringObjectDictionary,
            ["Texture2DReader"] = ReadTexture2D,
            ["Texture3DReader"] = ReadTexture3D,
            ["TextureCubeReader"] = ReadTextureCube,
            ["VertexDeclarationReader"] = ReadVertexDeclaration,
            ["VertexBufferReader"] = ReadVertexBuffer,
            ["IndexBufferReader"] = ReadIndexBuffer,
            ["EffectReader"] = ReadEffect,
            ["BasicEffectReader"] = ReadBasicEffect,
            ["EffectMaterialReader"] = ReadEffectMaterial,
            ["ModelReader"] = ReadModel,
        };

    /// <summary>A length-prefixed list of three-component vectors, 12 bytes each.</summary>
    private static IReadOnlyList<Vector3> ReadVector3List(XnbContentReader r)
    {
        int count = r.ReadCount(12);
        var result = new Vector3[count];
        for (int i = 0; i < count; i++) result[i] = r.ReadVector3();
        return result;
    }

    /// <summary>A length-prefixed list of strings.</summary>
    private static IReadOnlyList<string> ReadStringList(XnbContentReader r)
    {
        int count = r.ReadCount(1);
        var result = new string[count];
        for (int i = 0; i < count; i++) result[i] = r.ReadObject<string>()!;
        return result;
    }

    /// <summary>
    /// A length-prefixed dictionary with object values. A null or repeated key rejects the file.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> ReadStringObjectDictionary(XnbContentReader r)
    {
        int count = r.ReadCount(3);
        // Each entry reads its key and then its value, so a duplicate key throws only after its
        // value has been read.
        var result = new Dictionary<string, object?>();
        for (int i = 0; i < count; i++)
        {
            string key = r.ReadObject<string>() ?? throw new InvalidDataException("null dictionary key");
            // The value is read as the TryAdd argument before the key is checked; a repeat such as
            // "a" twice throws rather than keeping either value.
            if (!result.TryAdd(key, r.ReadObject())) throw new InvalidDataException($"duplicate dictionary key '{key}'");
        }
        return result;
    }

    private static EffectContent ReadEffect(XnbContentReader r) => new(r.ReadSizedBytes());

    private static BasicEffectContent ReadBasicEffect(XnbContentReader r) => new(
        Texture: r.ReadExternalReference(),
        EmissiveColor: r.ReadVector3(),
        DiffuseColor: r.ReadVector3(),
        SpecularColor: r.ReadVector3(),
        SpecularPower: r.ReadSingle(),
        Alpha: r.ReadSingle(),
        VertexColorEnabled: r.ReadBoolean());

    private static EffectMaterialContent ReadEffectMaterial(XnbContentReader r)
    {
        ExternalReference effect = r.ReadExternalReference();
        // A material without parameters carries a null dictionary rather than an empty one.
        IReadOnlyDictionary<string, object?> parameters = r.ReadObject() switch
        {
            null => new Dictionary<string, object?>(),
            IReadOnlyDictionary<string, object?> dictionary => dictionary,
            var other => throw new InvalidDataException($"effect material parameters of type {other.GetType().Name}"),
        };
        return new EffectMaterialContent(effect, parameters);
    }

    private static VertexDeclarationContent ReadVertexDeclaration(XnbContentReader r)
    {
        int count = r.ReadCount(8);
        var elements = new VertexElementContent[count];
        // Each element takes eight bytes: two 16-bit fields, then format, method, usage and usage
        // index as single bytes.
        for (int i = 0; i < count; i++)
        {
            ushort stream = r.ReadUInt16();
            ushort offset = r.ReadUInt16();
            var format = (VertexElementFormatXna31)r.ReadByte();
            byte method = r.ReadByte();
            var usage = (VertexElementUsageXna31)r.ReadByte();
            byte index = r.ReadByte();
            // All six fields are read before validation, and the method byte is passed through
            // unchecked.
            if (!Enum.IsDefined(format) || !Enum.IsDefined(usage))
                throw new InvalidDataException($"unknown vertex element format {(byte)format} or usage {(byte)usage}");
            elements[i] = new VertexElementContent(stream, offset, format, method, usage, index);
        }
        return new VertexDeclarationContent(elements);
    }

    private static VertexBufferContent ReadVertexBuffer(XnbContentReader r) => new(r.ReadSizedBytes());

    private static IndexBufferContent ReadIndexBuffer(XnbContentReader r) =>
        new(Is16Bit: r.ReadBoolean(), Data: r.ReadSizedBytes());

    /// <summary>
    /// A model, field for field in the original pipeline's write order. Bone references are one byte when the model
    /// has fewer than 255 bones and four otherwise.
    /// </summary>
    private static ModelContent ReadModel(XnbContentReader r)
    {
        // Bone names and transforms come in one run, and only after all of them does the hierarchy
        // follow.
        int boneCount = r.ReadCount(65);
        var names = new string[boneCount];
        var transforms = new Matrix[boneCount];
        for (int i = 0; i < boneCount; i++)
        {
            names[i] = r.ReadObject<string>()!;
            transforms[i] = r.ReadMatrix();
        }
        var bones = new ModelBoneContent[boneCount];
        for (int i = 0; i < boneCount; i++)
        {
            int? parent = ReadBoneRef(r, boneCount);
            // The child count uses the same width as a bone reference, one byte below 255 bones
            // and four bytes from 255 up.
            int[] children = new int[r.ReadCount(boneCount < ByteBoneRefLimit ? 1 : 4)];
            // A zero reference means no bone, which is allowed for a parent but rejected for a
            // child.
            for (int j = 0; j < children.Length; j++) children[j] = ReadBoneRef(r, boneCount) ?? throw new InvalidDataException("null child bone");
            bones[i] = new ModelBoneContent(names[i], transforms[i], parent, children);
        }
        var declarations = new VertexDeclarationContent[r.ReadCount(1)];
        for (int i = 0; i < declarations.Length; i++)
            declarations[i] = r.ReadObject<VertexDeclarationContent>() ?? throw new InvalidDataException("null vertex declaration");
        // Meshes get boneCount and the declaration count so their bone references and part
        // declaration indices can be range-checked.
        var meshes = new ModelMeshContent[r.ReadCount(25)];
        for (int i = 0; i < meshes.Length; i++) meshes[i] = ReadMesh(r, boneCount, declarations.Length);
        // The root bone reference comes after all meshes, followed by a tag that is read only to
        // advance the stream.
        int? root = ReadBoneRef(r, boneCount);
        r.ReadObject(); // Tag
        return new ModelContent(bones, declarations, meshes, root);
    }

    private static ModelMeshContent ReadMesh(XnbContentReader r, int boneCount, int declarationCount)
    {
        string name = r.ReadObject<string>()!;
        int? parentBone = ReadBoneRef(r, boneCount);
        BoundingSphere bounds = r.ReadBoundingSphere();
        var vertices = r.ReadObject<VertexBufferContent>()!;
        var indices = r.ReadObject<IndexBufferContent>()!;
        r.ReadObject(); // Tag
        var parts = new ModelMeshPartContent[r.ReadCount(26)];
        for (int i = 0; i < parts.Length; i++)
        {
            // ReadInt rejects values above int.MaxValue, so every part value here is non-negative
            // and the declaration check below needs only an upper bound.
            int streamOffset = ReadInt(r), baseVertex = ReadInt(r), vertexCount = ReadInt(r);
            int startIndex = ReadInt(r), primitiveCount = ReadInt(r), declaration = ReadInt(r);
            if (declaration >= declarationCount)
                throw new InvalidDataException($"mesh part uses declaration {declaration} of {declarationCount}");
            r.ReadObject(); // Tag
            parts[i] = new ModelMeshPartContent(streamOffset, baseVertex, vertexCount, startIndex, primitiveCount,
                declaration, r.ReadSharedResourceRef());
        }
        return new ModelMeshContent(name, parentBone, bounds, vertices, indices, parts);
    }

    private static int? ReadBoneRef(XnbContentReader r, int boneCount)
    {
        // The width depends only on the count: a 254-bone model reads one byte per reference,
        // while a 255-bone model reads four.
        uint raw = boneCount < ByteBoneRefLimit ? r.ReadByte() : r.ReadUInt32();
        // References are stored one-based with zero for none, so in a 5-bone model raw 3 yields
        // index 2, raw 0 yields null and raw 6 throws.
        if (raw is 0) return null;
        if (raw > boneCount) throw new InvalidDataException($"bone reference {raw} in a model with {boneCount} bones");
        return (int)raw - 1;
    }

    private static int ReadInt(XnbContentReader r)
    {
        uint raw = r.ReadUInt32();
        // Without this check a value such as 0x80000000 would cast to a negative int.
        if (raw > int.MaxValue) throw new InvalidDataException($"model value {raw} out of range");
        return (int)raw;
    }

    private static Texture2DContent ReadTexture2D(XnbContentReader r) =>
        new(Format: ReadSurfaceFormat(r), Width: ReadDimension(r), Height: ReadDimension(r),
            Levels: ReadMipLevels(r, ReadMipCount(r)));

    private static Texture3DContent ReadTexture3D(XnbContentReader r) =>
        new(Format: ReadSurfaceFormat(r), Width: ReadDimension(r), Height: ReadDimension(r), Depth: ReadDimension(r),
            Levels: ReadMipLevels(r, ReadMipCount(r)));

    private static TextureCubeContent ReadTextureCube(XnbContentReader r)
    {
        var format = ReadSurfaceFormat(r);
        int size = ReadDimension(r);
        int mips = ReadMipCount(r);
        // All six faces share the one size and mip count read above, and each face carries its own
        // run of sized mip payloads.
        var faces = new IReadOnlyList<byte[]>[6];
        for (int i = 0; i < faces.Length; i++) faces[i] = ReadMipLevels(r, mips);
        return new TextureCubeContent(format, size, faces);
    }

    private static SurfaceFormatXna31 ReadSurfaceFormat(XnbContentReader r)
    {
        // The format is a 32-bit value and must name a defined XNA 3.1 surface format.
        var format = (SurfaceFormatXna31)r.ReadInt32();
        if (!Enum.IsDefined(format)) throw new InvalidDataException($"unknown XNA 3.1 surface format {(int)format}");
        return format;
    }

    /// <summary>A texture dimension the graphics device would refuse to create is a corrupt file.</summary>
    private static int ReadDimension(XnbContentReader r)
    {
        uint value = r.ReadUInt32();
        // Zero is rejected as well as anything above 16384, so a 16384 by 16384 texture passes
        // while 16385 throws.
        if (value is < 1 or > MaxTextureSize) throw new InvalidDataException($"texture dimension {value}");
        return (int)value;
    }

    /// <summary>
    /// The number of mip levels; each level follows as a sized payload.
    /// </summary>
    private static int ReadMipCount(XnbContentReader r)
    {
        uint value = r.ReadUInt32();
        // A count of zero is rejected, so every texture and every cube face holds at least one
        // level, and at most 16.
        if (value is < 1 or > MaxMipLevels) throw new InvalidDataException($"texture mip count {value}");
        return (int)value;
    }

    private static byte[][] ReadMipLevels(XnbContentReader r, int count)
    {
        var result = new byte[count][];
        // Level payload sizes are not checked against the format or dimensions; each is kept as
        // the raw bytes read.
        for (int i = 0; i < count; i++) result[i] = r.ReadSizedBytes();
        return result;
    }
}
