// The stand-in Magicka install's writer (see Program.cs): the Tome's models, its rig, book, page stack
// and turning sheet.
using TelreLin.Content.Xna;
using TelreLin.Tests.Content;
using Bone = TelreLin.StandIn.CharacterModels.Bone;
using Clip = TelreLin.StandIn.CharacterModels.Clip;

namespace TelreLin.StandIn;

/// <summary>
/// The Tome's models as <c>TomeBook</c> plays them and <c>BookPass</c> draws them: skeletons of at
/// most six bones for the book and eighteen for the rest, the clips each is posed by, and for the
/// book, its page stack and its turning sheet one flat square skinned to their root, which
/// <c>BookPass</c> covers with the menu's page.
/// </summary>
internal static class MenuTome
{
    /// <summary>A square's corners in the book's plane and the part of the page atlas it shows.</summary>
    private sealed record Square(float Left, float Near, float Size, float U, float V);

    public static void Write(Install install)
    {
        // The rig: the camera looks down on the book from above; the light stands before it.
        const float Half = 0.70710677f;
        Bone[] rig =
        [
            new("root", -1, 0, 0, 0),
            new("camera", 0, 0, 10, 0, [Half, 0, 0, Half]),
            new("Light", 0, 0, 6, -3),
        ];
        // The room is drawn unposed and holds no mesh; it is the rig itself.
        byte[] room = Skinned(rig, null, ("wakeup", 2), ("idle", 1), ("exitlevel", 1));
        install.Write("UI/ToM/background.xnb", room);
        install.Write("UI/ToM/background_mesh.xnb", room);
        Bone[] one = [new("root", -1, 0, 0, 0)];
        // The pages' atlas holds the page in its upper right quarter and the turning sheet in
        // its lower right one.
        install.Write("UI/ToM/tome.xnb", Skinned(one, new(-3, -2, 6, 0, 0), ("open", 0.5f), ("close", 0.5f)));
        install.Write("UI/ToM/page.xnb", Skinned(one, new(0, -1.5f, 3, 0.5f, 0)));
        install.Write("UI/ToM/page_flip.xnb", Skinned(one, new(0, -1.5f, 3, 0.5f, 0.5f), ("open_left", 0.5f),
            ("open_right", 0.5f), ("close_left", 0.5f), ("close_right", 0.5f), ("flip_left", 0.5f), ("flip_right", 0.5f)));
    }

    /// <summary>An XNAnimation skinned model: its model (a square, or none), then as shared
    /// resources its bones, its clips and the square's material. Each clip holds no channel, so
    /// the bones keep their bind poses.</summary>
    private static byte[] Skinned(Bone[] bones, Square? square, params (string Name, float Duration)[] clips)
    {
        var xnb = new XnbWriter { SharedResources = bones.Length + clips.Length + (square is null ? 0 : 1) };
        int model = xnb.Reader("XNAnimation.Pipeline.SkinnedModelReader, XNAnimation");
        int bone = xnb.Reader("XNAnimation.Pipeline.SkinnedModelBoneReader, XNAnimation");
        int clip = xnb.Reader("XNAnimation.Pipeline.AnimationClipReader, XNAnimation");
        xnb.Id(model);
        // Shared resource ids are 1-based: the bones first, then the clips, then the material.
        if (square is null)
            xnb.Id(0);
        else
            Model(xnb, square, 1 + bones.Length + clips.Length);
        CharacterModels.Skeleton(xnb, bone, clip, bones, [.. clips.Select(c => new Clip(c.Name, c.Duration))]);
        if (square is not null)
        {
            // The skinned material: a plain white surface with no maps of its own (technique,
            // emissive amount, diffuse colour, specular amount and power, second diffuse's alpha,
            // the seven switches, then the six maps).
            xnb.Id(xnb.Reader("XNAnimation.Pipeline.SkinnedModelBasicEffectReader, XNAnimation"))
                .Bytes([0]).Bytes(Install.Floats(0, 1, 1, 1, 0, 16, 1)).Bytes(new byte[7]);
            for (int map = 0; map < 6; map++)
                xnb.Id(0);
        }
        return xnb.Uncompressed();
    }

    /// <summary>
    /// The model under the skeleton: one bone and one mesh of two triangles lying flat, each
    /// vertex with its normal up, its place on the page atlas, and its whole weight on bone 0.
    /// </summary>
    private static void Model(XnbWriter xnb, Square square, int material)
    {
        int reader = xnb.Reader("Microsoft.Xna.Framework.Content.ModelReader");
        int text = xnb.Reader("Microsoft.Xna.Framework.Content.StringReader");
        int declaration = xnb.Reader("Microsoft.Xna.Framework.Content.VertexDeclarationReader");
        int vertices = xnb.Reader("Microsoft.Xna.Framework.Content.VertexBufferReader");
        int indices = xnb.Reader("Microsoft.Xna.Framework.Content.IndexBufferReader");
        // One bone, the root, with no parent and no children.
        xnb.Id(reader).UInt(1).Id(text).String("root").Bytes(Install.Floats(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1))
            .Bytes([0]).UInt(0);
        (int Offset, VertexElementFormatXna31 Format, VertexElementUsageXna31 Usage)[] elements =
        [
            (0, VertexElementFormatXna31.Vector3, VertexElementUsageXna31.Position),
            (12, VertexElementFormatXna31.Vector3, VertexElementUsageXna31.Normal),
            (24, VertexElementFormatXna31.Vector2, VertexElementUsageXna31.TextureCoordinate),
            (32, VertexElementFormatXna31.Byte4, VertexElementUsageXna31.BlendIndices),
            (36, VertexElementFormatXna31.Vector4, VertexElementUsageXna31.BlendWeight),
        ];
        xnb.UInt(1).Id(declaration).UInt((uint)elements.Length);
        foreach ((int offset, VertexElementFormatXna31 format, VertexElementUsageXna31 usage) in elements)
            xnb.Bytes([.. BitConverter.GetBytes((ushort)0), .. BitConverter.GetBytes((ushort)offset), (byte)format, 0, (byte)usage, 0]);
        // The square's corners, the atlas's quarter (half its width and height) stretched over it.
        List<byte> corners = [];
        foreach ((float x, float z, float u, float v) in new[] { (0f, 0f, 0f, 1f), (1f, 0f, 1f, 1f), (1f, 1f, 1f, 0f), (0f, 1f, 0f, 0f) })
        {
            corners.AddRange(Install.Floats(square.Left + x * square.Size, 0, square.Near + z * square.Size, 0, 1, 0,
                square.U + u / 2, square.V + v / 2));
            corners.AddRange(new byte[4]);
            corners.AddRange(Install.Floats(1, 0, 0, 0));
        }
        byte[] triangles = Install.Shorts(0, 2, 1, 0, 3, 2);
        float centre = square.Size / 2;
        xnb.UInt(1).Id(text).String("square").Bytes([1])
            .Bytes(Install.Floats(square.Left + centre, 0, square.Near + centre, centre * 1.5f))
            .Id(vertices).Int(corners.Count).Bytes([.. corners])
            .Id(indices).Bytes([1]).Int(triangles.Length).Bytes(triangles)
            .Id(0).UInt(1).UInt(0).UInt(0).UInt(4).UInt(0).UInt(2).UInt(0).Id(0).Id(material);
        xnb.Bytes([1]).Id(0); // the root bone, no tag
    }
}
