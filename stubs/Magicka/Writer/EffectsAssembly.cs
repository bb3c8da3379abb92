using System.Reflection;
using System.Reflection.Emit;

namespace TelreLin.StandIn;

/// <summary>
/// Writes the stand-in XNAnimation.dll: a .NET assembly of no code whose one initialised static
/// field holds the skinned forward effect, since the engine takes that effect from the first
/// field with initial data that starts with the fx_2_0 tag (XnAnimationEffect.Read).
/// </summary>
internal static class EffectsAssembly
{
    public static byte[] Write(byte[] effect)
    {
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("XNAnimation"), typeof(object).Assembly);
        ModuleBuilder module = assembly.DefineDynamicModule("XNAnimation.dll");
        TypeBuilder type = module.DefineType("XNAnimation.Effects.AnimatedModelEffectCode",
            TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed);
        // An initialised field gets a value type of the data's size and the bytes in the image,
        // where the reader finds them by the field's RVA.
        type.DefineInitializedData("Bytecode", effect, FieldAttributes.Private | FieldAttributes.Static);
        type.CreateType();
        using var image = new MemoryStream();
        assembly.Save(image);
        return image.ToArray();
    }
}
