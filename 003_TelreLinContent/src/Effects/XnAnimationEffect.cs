/*
 * Finds the .NET assembly beside a content folder and pulls out the one fx_2_0 effect stored in it
 * as a field's initial data. The path overload opens the file and passes the stream to the stream
 * overload. That overload checks each field that has an RVA, sizes it from its value type's
 * declared layout through SizeOf, and keeps the bytes that start with Magic. Finding no effect,
 * more than one, or an unreadable image raises InvalidDataException.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace TelreLin.Content.Effects;

/// <summary>
/// The compiled <c>AnimatedModelNonDeffered</c> effect — Magicka's skinned forward passes.
/// </summary>
public static class XnAnimationEffect
{
    public const string Assembly = "XNAnimation.dll";
    public const string Forward = "AnimatedModelNonDeffered";
    public const string Shadow = "AnimatedModelShadow";
    public const uint Magic = 0xFEFF_0901;

    /// <summary>The assembly next to a Content folder handed to the game loader.</summary>
    public static string PathIn(string contentFolder)
    {
        ArgumentNullException.ThrowIfNull(contentFolder);
        // Trailing separators are trimmed so GetDirectoryName gives the folder's parent:
        // "/game/Content/" becomes "/game/Content", then "/game/XNAnimation.dll". A root with no
        // parent falls back to the folder itself.
        var folder = Path.GetFullPath(contentFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return Path.Combine(Path.GetDirectoryName(folder) ?? folder, Assembly);
    }

    public static byte[] Read(string assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        if (!File.Exists(assembly))
            throw new FileNotFoundException($"no {Assembly} at {assembly}", assembly);

        using var stream = File.OpenRead(assembly);
        return Read(stream, assembly);
    }

    public static byte[] Read(Stream assembly, string what)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        try
        {
            // LeaveOpen keeps the caller's stream alive; the path overload disposes its own stream
            // through its using.
            using var pe = new PEReader(assembly, PEStreamOptions.LeaveOpen);
            if (!pe.HasMetadata) throw new InvalidDataException($"{what} is not a .NET assembly");

            var metadata = pe.GetMetadataReader();
            var files = new List<byte[]>();
            foreach (var handle in metadata.FieldDefinitions)
            {
                var field = metadata.GetFieldDefinition(handle);
                int rva = field.GetRelativeVirtualAddress();
                if (rva == 0) continue;
                // Four bytes or fewer could hold at most the tag, so such fields are skipped. A
                // layout with no declared size reads as 0 and is skipped here too.
                if (SizeOf(metadata, field) is not int size || size <= 4) continue;

                var data = pe.GetSectionData(rva);
                // Section data shorter than the declared size is passed over rather than read out
                // of range.
                if (data.Length < size) continue;
                if (BinaryPrimitives.ReadUInt32LittleEndian(data.GetContent(0, 4).AsSpan()) != Magic) continue;

                files.Add(data.GetContent(0, size).AsSpan().ToArray());
            }

            return files.Count switch
            {
                0 => throw new InvalidDataException($"{what} holds no effect"),
                1 => files[0],
                var n => throw new InvalidDataException($"{what} holds {n} effects"),
            };
        }
        catch (BadImageFormatException e)
        {
            throw new InvalidDataException($"{what} does not read as an assembly: {e.Message}", e);
        }
    }

    static int? SizeOf(MetadataReader metadata, FieldDefinition field)
    {
        var reader = metadata.GetBlobReader(field.Signature);
        if (reader.ReadSignatureHeader().Kind != SignatureKind.Field || reader.ReadCompressedInteger() != 0x11) return null;   // field of a value type

        // Only types defined in this assembly have a readable layout, so references to other
        // assemblies' types return null.
        var type = reader.ReadTypeHandle();
        if (type.Kind != HandleKind.TypeDefinition) return null;
        return metadata.GetTypeDefinition((TypeDefinitionHandle)type).GetLayout().Size;
    }
}
