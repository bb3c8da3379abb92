// The stand-in Magicka install's writer (see Program.cs): XNAnimation.dll, a code-less assembly
// holding the skinned effect.
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;

namespace TelreLin.StandIn;

/// <summary>
/// Writes the stand-in XNAnimation.dll: a .NET assembly of no code whose one initialised static
/// field holds the skinned forward effect, since the engine takes that effect from the first
/// field with initial data that starts with the fx_2_0 tag (XnAnimationEffect.Read). It is
/// written with System.Reflection.Metadata rather than Reflection.Emit so that its module id and
/// time stamp come from the effect's bytes, and writing it again gives the same file.
/// </summary>
internal static class EffectsAssembly
{
    public static byte[] Write(byte[] effect)
    {
        byte[] hash = SHA256.HashData(effect);
        var metadata = new MetadataBuilder();
        metadata.AddModule(0, metadata.GetOrAddString("XNAnimation.dll"), metadata.GetOrAddGuid(new Guid(hash.AsSpan(0, 16))),
            default, default);
        metadata.AddAssembly(metadata.GetOrAddString("XNAnimation"), new Version(1, 0, 0, 0), default, default, 0,
            AssemblyHashAlgorithm.None);
        var runtime = metadata.AddAssemblyReference(metadata.GetOrAddString("System.Runtime"), new Version(10, 0, 0, 0),
            default, metadata.GetOrAddBlob(new byte[] { 0xB0, 0x3F, 0x5F, 0x7F, 0x11, 0xD5, 0x0A, 0x3A }), 0, default);
        var system = metadata.GetOrAddString("System");
        var objectType = metadata.AddTypeReference(runtime, system, metadata.GetOrAddString("Object"));
        var valueType = metadata.AddTypeReference(runtime, system, metadata.GetOrAddString("ValueType"));

        var firstField = MetadataTokens.FieldDefinitionHandle(1);
        var noMethods = MetadataTokens.MethodDefinitionHandle(1);
        metadata.AddTypeDefinition(default, default, metadata.GetOrAddString("<Module>"), default, firstField, noMethods);
        var holder = metadata.AddTypeDefinition(TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed,
            metadata.GetOrAddString("XNAnimation.Effects"), metadata.GetOrAddString("AnimatedModelEffectCode"), objectType,
            firstField, noMethods);
        // The field's type: a value type as long as the effect, as a compiler makes for array data.
        var bytes = metadata.AddTypeDefinition(
            TypeAttributes.NestedPrivate | TypeAttributes.ExplicitLayout | TypeAttributes.Sealed, default,
            metadata.GetOrAddString("Bytes"), valueType, MetadataTokens.FieldDefinitionHandle(2), noMethods);
        metadata.AddTypeLayout(bytes, 1, (uint)effect.Length);
        metadata.AddNestedType(bytes, holder);

        var signature = new BlobBuilder();
        new BlobEncoder(signature).Field().Type().Type(bytes, isValueType: true);
        var field = metadata.AddFieldDefinition(
            FieldAttributes.Private | FieldAttributes.Static | FieldAttributes.InitOnly | FieldAttributes.HasFieldRVA,
            metadata.GetOrAddString("Bytecode"), metadata.GetOrAddBlob(signature));
        var data = new BlobBuilder();
        data.WriteBytes(effect);
        metadata.AddFieldRelativeVirtualAddress(field, 0); // the offset in the mapped field data

        var image = new BlobBuilder();
        new ManagedPEBuilder(PEHeaderBuilder.CreateLibraryHeader(), new MetadataRootBuilder(metadata), new BlobBuilder(),
                mappedFieldData: data, deterministicIdProvider: _ => BlobContentId.FromHash(hash))
            .Serialize(image);
        return image.ToArray();
    }
}
