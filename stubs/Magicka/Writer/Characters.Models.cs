// The stand-in Magicka install's writer (see Program.cs): the skinned and plain models of the
// characters, their items and the spells, and the skeleton the Tome's models share.
using TelreLin.Content.Xna;
using TelreLin.Tests.Content;

namespace TelreLin.StandIn;

/// <summary>
/// The models the characters and their items are drawn and animated with: a skinned model (XNAnimation's
/// SkinnedModelReader) that is at once a character's model and its skeleton, with its clips, and a plain XNA
/// model for an item; the spells' models are the same kinds, and the Tome's skinned models share the skeleton. Each has one small triangle and a blank 1x1 picture, enough for the renderer to upload.
/// </summary>
internal static class CharacterModels
{
    private const string Framework = "Microsoft.Xna.Framework.Content.";
    private const string XnAnimation = "XNAnimation.Pipeline.";

    /// <summary>One bone: its name, its parent (-1 for the root), where it rests beside that parent and how it is
    /// turned there (a quaternion, X, Y, Z, W; unturned when none is given).</summary>
    public sealed record Bone(string Name, int Parent, float X, float Y, float Z, float[]? Turn = null);

    /// <summary>A clip of the skeleton: each channel moves one bone through the places given, spread evenly over
    /// the clip's length (a bone with no channel keeps its rest place).</summary>
    public sealed record Clip(string Name, float Duration, params (string Bone, (float X, float Y, float Z)[] Places)[] Channels);

    /// <summary>
    /// A skinned model: its mesh (one triangle bound to the root bone, drawn with XNAnimation's basic effect and
    /// the picture <paramref name="picture"/> beside it), then its bones and clips, which the skeleton is read
    /// from (bones first, in order, then the clips, then the effect, as shared resources). With no picture it
    /// has no mesh: a skeleton and clips only, for a file whose clips another model plays.
    /// </summary>
    public static byte[] Skinned(Bone[] bones, Clip[] clips, string? picture)
    {
        var xnb = new XnbWriter { SharedResources = bones.Length + clips.Length + (picture is null ? 0 : 1) };
        int skinned = xnb.Reader(XnAnimation + "SkinnedModelReader, XNAnimation");
        int bone = xnb.Reader(XnAnimation + "SkinnedModelBoneReader, XNAnimation");
        int clip = xnb.Reader(XnAnimation + "AnimationClipReader, XNAnimation");
        if (picture is null)
            return Skeleton(xnb.Id(skinned).Id(0), bone, clip, bones, clips).Uncompressed();
        int effect = xnb.Reader(XnAnimation + "SkinnedModelBasicEffectReader, XNAnimation");
        int reference = xnb.Reader(Framework + "ExternalReferenceReader");
        int model = xnb.Reader(Framework + "ModelReader");
        var readers = new ModelReaders(xnb);
        // The mesh part's effect is the last shared resource (1-based).
        xnb.Id(skinned).Id(model);
        Model(xnb, readers, [new Bone("root", -1, 0, 0, 0)], skinned: true, bones.Length + clips.Length + 1,
            [[-0.25f, 0, 0], [0.25f, 0, 0], [0, 1.5f, 0]]);
        Skeleton(xnb, bone, clip, bones, clips);
        // The basic effect: technique 0, no glow, white, dull; only the first diffuse map, the picture.
        xnb.Id(effect).Bytes([0]).Bytes(Install.Floats(0, 1, 1, 1, 0, 16, 1)).Bytes([0, 1, 0, 0, 0, 0, 0])
            .Id(reference).String(picture).Id(0).Id(0).Id(0).Id(0).Id(0);
        return xnb.Uncompressed();
    }

    /// <summary>
    /// A skinned model's skeleton, written after its model with the readers <paramref name="bone"/> and
    /// <paramref name="clip"/>: the references to its bones and clips, then the bones and the clips themselves
    /// as the first shared resources (1-based, bones first). Each bone's inverse bind pose undoes only where it
    /// rests, its parents' offsets added in; its turn is left out.
    /// </summary>
    public static XnbWriter Skeleton(XnbWriter xnb, int bone, int clip, Bone[] bones, Clip[] clips)
    {
        xnb.UInt((uint)bones.Length);
        for (int i = 0; i < bones.Length; i++)
            xnb.Id(1 + i);
        xnb.UInt((uint)clips.Length);
        for (int i = 0; i < clips.Length; i++)
            xnb.Id(1 + bones.Length + i);

        for (int i = 0; i < bones.Length; i++)
        {
            Bone b = bones[i];
            xnb.Id(bone).Bytes(Install.Shorts((ushort)i)).String(b.Name)
                .Bytes(Install.Floats([b.X, b.Y, b.Z, .. b.Turn ?? [0, 0, 0, 1], 1, 1, 1]))
                // The inverse of the bone's bind place, its parents' offsets added in.
                .Bytes(Install.Floats(Inverse(Absolute(bones, i))))
                .Id(b.Parent < 0 ? 0 : 1 + b.Parent);
            int[] children = [.. Enumerable.Range(0, bones.Length).Where(c => bones[c].Parent == i)];
            xnb.UInt((uint)children.Length);
            foreach (int child in children)
                xnb.Id(1 + child);
        }
        foreach (Clip c in clips)
        {
            xnb.Id(clip).String(c.Name).Bytes(Install.Floats(c.Duration)).UInt((uint)c.Channels.Length);
            foreach (var (name, places) in c.Channels)
            {
                xnb.String(name).UInt((uint)places.Length);
                for (int k = 0; k < places.Length; k++)
                {
                    float time = places.Length > 1 ? c.Duration * k / (places.Length - 1) : 0;
                    xnb.Bytes(Install.Floats(time, places[k].X, places[k].Y, places[k].Z, 0, 0, 0, 1, 1, 1, 1));
                }
            }
        }
        return xnb;
    }

    /// <summary>
    /// An item's model: a root and the bone "attach0" at <paramref name="tip"/> along the item, where it strikes
    /// and casts from, and one narrow triangle reaching to it, drawn with XNA's basic effect and the picture
    /// <paramref name="picture"/> beside it. An item points along its +Z: the hand that holds it turns it half
    /// round, to the holder's forward (-Z).
    /// </summary>
    public static byte[] Item(float tip, string picture)
    {
        var xnb = new XnbWriter { SharedResources = 1 };
        int model = xnb.Reader(Framework + "ModelReader");
        var readers = new ModelReaders(xnb);
        int basic = xnb.Reader(Framework + "BasicEffectReader");
        xnb.Id(model);
        Model(xnb, readers, [new Bone("root", -1, 0, 0, 0), new Bone("attach0", 0, 0, 0, tip)], skinned: false, 1,
            [[-0.05f, 0, 0], [0.05f, 0, 0], [0, 0, tip]]);
        // Texture, emissive, diffuse, specular colours, specular power, alpha, no vertex colours.
        return xnb.Id(basic).String(picture).Bytes(Install.Floats(0, 0, 0, 1, 1, 1, 0, 0, 0, 16, 1)).Bytes([0])
            .Uncompressed();
    }

    /// <summary>The readers a model's own objects are written with.</summary>
    private sealed class ModelReaders(XnbWriter xnb)
    {
        public int String { get; } = xnb.Reader(Framework + "StringReader");
        public int Declaration { get; } = xnb.Reader(Framework + "VertexDeclarationReader");
        public int Vertices { get; } = xnb.Reader(Framework + "VertexBufferReader");
        public int Indices { get; } = xnb.Reader(Framework + "IndexBufferReader");
    }

    /// <summary>
    /// An XNA model (the ModelReader's layout) of these bones and one mesh under the first: the triangle of
    /// these <paramref name="corners"/>, its one part drawn with the shared resource <paramref name="effect"/>.
    /// A skinned triangle also carries the blend indices and weights that bind it to the skeleton's root.
    /// </summary>
    private static void Model(XnbWriter xnb, ModelReaders readers, Bone[] bones, bool skinned, int effect, float[][] corners)
    {
        xnb.UInt((uint)bones.Length);
        foreach (Bone bone in bones)
            xnb.Id(readers.String).String(bone.Name).Bytes(Install.Floats(Translation(bone.X, bone.Y, bone.Z)));
        for (int i = 0; i < bones.Length; i++)
        {
            // Bone references are one-based, 0 for none.
            int[] children = [.. Enumerable.Range(0, bones.Length).Where(c => bones[c].Parent == i)];
            xnb.Bytes([(byte)(bones[i].Parent + 1)]).UInt((uint)children.Length);
            foreach (int child in children)
                xnb.Bytes([(byte)(child + 1)]);
        }

        // Position, normal and texture coordinate; the skinned one adds four bone indices and weights.
        List<(VertexElementFormatXna31, VertexElementUsageXna31)> elements =
        [
            (VertexElementFormatXna31.Vector3, VertexElementUsageXna31.Position),
            (VertexElementFormatXna31.Vector3, VertexElementUsageXna31.Normal),
            (VertexElementFormatXna31.Vector2, VertexElementUsageXna31.TextureCoordinate),
        ];
        if (skinned)
        {
            elements.Add((VertexElementFormatXna31.Byte4, VertexElementUsageXna31.BlendIndices));
            elements.Add((VertexElementFormatXna31.Vector4, VertexElementUsageXna31.BlendWeight));
        }
        xnb.UInt(1).Id(readers.Declaration).UInt((uint)elements.Count);
        int stride = 0;
        foreach (var (format, usage) in elements)
        {
            xnb.Bytes(Install.Shorts(0, (ushort)stride)).Bytes([(byte)format, 0, (byte)usage, 0]);
            stride += format switch
            {
                VertexElementFormatXna31.Vector2 => 8,
                VertexElementFormatXna31.Vector3 => 12,
                VertexElementFormatXna31.Byte4 => 4,
                _ => 16,
            };
        }

        var vertices = new List<byte>();
        foreach (float[] corner in corners)
        {
            vertices.AddRange(Install.Floats(corner[0], corner[1], corner[2], 0, 0, 1, corner[0] + 0.5f, corner[1]));
            if (skinned)
                vertices.AddRange([0, 0, 0, 0, .. Install.Floats(1, 0, 0, 0)]);
        }
        // One mesh "body" under the root, in a sphere around its triangle.
        xnb.UInt(1).Id(readers.String).String("body").Bytes([1])
            .Bytes(Install.Floats(corners[2][0] / 2, corners[2][1] / 2, corners[2][2] / 2, corners[2].Max() + 0.25f))
            .Id(readers.Vertices).Int(vertices.Count).Bytes([.. vertices])
            .Id(readers.Indices).Bytes([1]).Int(6).Bytes(Install.Shorts(0, 1, 2))
            .Id(0) // no tag
            .UInt(1).UInt(0).UInt(0).UInt(3).UInt(0).UInt(1).UInt(0).Id(0).Id(effect);
        xnb.Bytes([1]).Id(0); // the root bone, no tag
    }

    /// <summary>A translation matrix, row-major as XNA writes it.</summary>
    private static float[] Translation(float x, float y, float z) => [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1];

    private static (float X, float Y, float Z) Absolute(Bone[] bones, int i)
    {
        (float x, float y, float z) = (0, 0, 0);
        for (int b = i; b >= 0; b = bones[b].Parent)
            (x, y, z) = (x + bones[b].X, y + bones[b].Y, z + bones[b].Z);
        return (x, y, z);
    }

    private static float[] Inverse((float X, float Y, float Z) at) => Translation(-at.X, -at.Y, -at.Z);
}
