/*
 * Decodes skinned models, bones, animation clips and skinned-effect settings from an XNB content
 * stream, and exposes each decoder through a table keyed by its wire type name. Every decoder
 * consumes fields strictly in stream order, so moving any read call shifts every later field.
 * Poses are shared by bones and keyframes through ReadPose, and arrays of shared-resource
 * references are shared by models and bones through ReadSharedRefs.
 */
using Microsoft.Xna.Framework;
using TelreLin.Content.Xna;
using TelreLin.Content.Xnb;

namespace TelreLin.Content.XnAnimation;

/// <summary>
/// The parameter order matches the read order in ReadSkinnedModelBasicEffectContent, which builds
/// this record positionally, so reordering parameters silently swaps decoded values.
/// </summary>
public sealed record SkinnedModelBasicEffectContent(
    byte Technique, float EmissiveAmount, Vector3 DiffuseColor,
    float SpecularAmount, float SpecularPower, float Diffuse1Alpha,
    bool UseSoftLightBlend, bool DiffuseMap0Enabled, bool DiffuseMap1Enabled,
    bool SpecularMapEnabled, bool DamageMap0Enabled, bool DamageMap1Enabled,
    bool NormalMapEnabled,
    ContentRef<Texture2DContent> DiffuseMap0, ContentRef<Texture2DContent> DiffuseMap1,
    ContentRef<Texture2DContent> SpecularMap, ContentRef<Texture2DContent> DamageMap0,
    ContentRef<Texture2DContent> DamageMap1, ContentRef<Texture2DContent> NormalMap);

internal static class XnAnimationReaders
{
    public static IReadOnlyList<AnimationKeyframe> ReadKeyframes(XnbContentReader r)
    {
        // 44 bytes per keyframe: a 4-byte time, then a pose of a 12-byte vector, a 16-byte
        // quaternion and another 12-byte vector.
        const int KeyframeSize = 4 + 28 + 12;
        var n = r.ReadCount(KeyframeSize);
        var keyframes = new AnimationKeyframe[n];
        // C# evaluates arguments left to right, so the time float is read before the pose it
        // belongs to.
        for (var k = 0; k < n; k++) keyframes[k] = new AnimationKeyframe(r.ReadSingle(), ReadPose(r));
        return keyframes;
    }

    private static SkinnedModelContent ReadSkinnedModelContent(XnbContentReader r)
    {
        // The model comes first, then the bone refs, then the clip refs; the stream fixes this
        // order.
        var model = r.ReadObject<ModelContent>();
        var bones = ReadSharedRefs(r);
        var clips = ReadSharedRefs(r);
        return new SkinnedModelContent(model, bones, clips);
    }

    private static SkinnedModelBoneContent ReadBoneContent(XnbContentReader r)
    {
        var boneIndex = r.ReadUInt16();
        var boneName = r.ReadString();
        var bindPose = ReadPose(r);
        var inverseBindTransform = r.ReadMatrix();
        var parentRef = r.ReadSharedResourceRef();
        var childRefs = ReadSharedRefs(r);
        return new SkinnedModelBoneContent(boneIndex, boneName, bindPose, inverseBindTransform, parentRef,
            childRefs);
    }

    private static AnimationClipContent ReadAnimationClipContent(XnbContentReader r)
    {
        var name = r.ReadString();
        var duration = r.ReadSingle();
        // Each channel is a name followed by its own keyframe list, so channels are read one after
        // another with no shared table.
        var nChannels = new AnimationChannelContent[r.ReadCount(5)];
        for (var k = 0; k < nChannels.Length; k++)
            nChannels[k] = new AnimationChannelContent(r.ReadString(), ReadKeyframes(r));
        return new AnimationClipContent(name, duration, nChannels);
    }

    /// <summary>
    /// Positional arguments are evaluated left to right, giving the stream order byte, float,
    /// vector, three floats, seven booleans, six texture references.
    /// </summary>
    private static SkinnedModelBasicEffectContent ReadSkinnedModelBasicEffectContent(XnbContentReader r) =>
        new(
            r.ReadByte(), r.ReadSingle(), r.ReadVector3(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
            r.ReadBoolean(), r.ReadBoolean(), r.ReadBoolean(), r.ReadBoolean(), r.ReadBoolean(), r.ReadBoolean(),
            r.ReadBoolean(),
            r.ReadContentRef<Texture2DContent>(), r.ReadContentRef<Texture2DContent>(),
            r.ReadContentRef<Texture2DContent>(), r.ReadContentRef<Texture2DContent>(),
            r.ReadContentRef<Texture2DContent>(), r.ReadContentRef<Texture2DContent>());

    private static BonePose ReadPose(XnbContentReader r) =>
        new(r.ReadVector3(), r.ReadQuaternion(), r.ReadVector3());

    private static SharedResourceRef?[] ReadSharedRefs(XnbContentReader r)
    {
        // Entries are nullable because a shared-resource reference in the stream may be empty.
        var result = new SharedResourceRef?[r.ReadCount(1)];
        for (var k = 0; k < result.Length; k++) result[k] = r.ReadSharedResourceRef();
        return result;
    }

    // registered readers, wire type name -> reader.
    public static IReadOnlyDictionary<string, XnbTypeReaderFunc> All { get; } =
        new Dictionary<string, XnbTypeReaderFunc>
        {
            ["SkinnedModelReader"] = ReadSkinnedModelContent,
            ["SkinnedModelBoneReader"] = ReadBoneContent,
            ["AnimationClipReader"] = ReadAnimationClipContent,
            ["SkinnedModelBasicEffectReader"] = ReadSkinnedModelBasicEffectContent
        };
}
