using TelreLin.Tests.Content;

namespace TelreLin.StandIn;

/// <summary>Writes the Tome, the menu, the HUD, the fonts and the menus' strings.</summary>
internal static class Menu
{
    /// <summary>The pictures the menu, the loading screen, the intro and the HUD cut their sprites
    /// from. No reader checks a sheet against the rectangles cut from it, so each is one blank texel.</summary>
    private static readonly string[] Pictures =
    [
        "UI/ToM/tome_pages_0", "UI/Menu/pages", "UI/Spritesheets/pagesNew", "UI/HUD/hud", "UI/Menu/FadeBox",
        "UI/Loading/background", "UI/Menu/CampaignMap", "UI/Menu/MapMask", "UI/Cutscenes/intro_mask",
        "UI/Cutscenes/intro_s1", "UI/Cutscenes/intro_s2", "UI/Cutscenes/intro_s3", "UI/Cutscenes/intro_s4",
        "UI/Cutscenes/intro_s5", "UI/Cutscenes/intro_s6", "UI/HUD/Dialog_Say", "UI/HUD/NotifierButton",
        "UI/HUD/NotifierButton_Keyboard", "UI/HUD/Digits", "UI/Menu/Magicks", "UI/Menu/Magicks_2", "UI/HUD/Tutorial",
    ];

    /// <summary>The menus' and the HUD's bitmap fonts and their line heights; LanguageFont lies in the
    /// shared interface folder, the others in the language's.</summary>
    private static readonly (string Asset, int Height)[] Fonts =
    [
        ("Languages/eng/Font/MenuTitle", 40), ("Languages/eng/Font/MenuOption", 28), ("Languages/eng/Font/MenuDefault", 20),
        ("Languages/eng/Font/Maiandra14", 14), ("Languages/eng/Font/Maiandra16", 16), ("Languages/eng/Font/Maiandra18", 18),
        ("Languages/eng/Font/Stonecross50", 50), ("UI/Font/LanguageFont", 20),
    ];

    public static void Write(Install install)
    {
        foreach (string picture in Pictures)
            install.Write(picture + ".xnb", Install.Texture());
        foreach ((string asset, int height) in Fonts)
        {
            // Every glyph is one blank cell of the font's height, so its atlas is that one cell.
            install.Write(asset + ".xnb", Font(Path.GetFileName(asset) + "_0", height));
            install.Write(asset + "_0.xnb", Install.Texture(height / 2, height));
        }
        WriteTome(install);
        install.Write("Languages/eng/menu.loctable.xml", MenuStrings.Table());
    }

    /// <summary>
    /// The Tome's models as <c>TomeBook</c> plays them and <c>BookPass</c> draws them: skeletons
    /// of at most six bones for the book and eighteen for the rest, the clips each is posed by,
    /// and no mesh, so nothing is drawn but the menu's page.
    /// </summary>
    private static void WriteTome(Install install)
    {
        // The rig: the camera looks down on the book from above; the light stands before it.
        const float Half = 0.70710677f;
        Bone[] rig =
        [
            new("root", -1, [0, 0, 0], [0, 0, 0, 1]),
            new("camera", 0, [0, 10, 0], [Half, 0, 0, Half]),
            new("Light", 0, [0, 6, -3], [0, 0, 0, 1]),
        ];
        byte[] room = Skinned(rig, ("wakeup", 2), ("idle", 1), ("exitlevel", 1));
        install.Write("UI/ToM/background.xnb", room);
        install.Write("UI/ToM/background_mesh.xnb", room);
        Bone[] one = [new("root", -1, [0, 0, 0], [0, 0, 0, 1])];
        install.Write("UI/ToM/tome.xnb", Skinned(one, ("open", 0.5f), ("close", 0.5f)));
        install.Write("UI/ToM/page.xnb", Skinned(one));
        install.Write("UI/ToM/page_flip.xnb", Skinned(one, ("open_left", 0.5f), ("open_right", 0.5f),
            ("close_left", 0.5f), ("close_right", 0.5f), ("flip_left", 0.5f), ("flip_right", 0.5f)));
    }

    /// <summary>A bone: its name, its parent's index (-1 for none), and its bind pose.</summary>
    private sealed record Bone(string Name, int Parent, float[] Translation, float[] Orientation);

    /// <summary>An XNAnimation skinned model with no mesh: its bones, then its clips, all shared
    /// resources; each clip holds no channel, so the bones keep their bind poses.</summary>
    private static byte[] Skinned(Bone[] bones, params (string Name, float Duration)[] clips)
    {
        var xnb = new XnbWriter { SharedResources = bones.Length + clips.Length };
        int model = xnb.Reader("XNAnimation.Pipeline.SkinnedModelReader, XNAnimation");
        int bone = xnb.Reader("XNAnimation.Pipeline.SkinnedModelBoneReader, XNAnimation");
        int clip = xnb.Reader("XNAnimation.Pipeline.AnimationClipReader, XNAnimation");
        // Shared resource ids are 1-based: the bones first, then the clips.
        xnb.Id(model).Id(0).UInt((uint)bones.Length);
        for (int i = 0; i < bones.Length; i++)
            xnb.Id(1 + i);
        xnb.UInt((uint)clips.Length);
        for (int i = 0; i < clips.Length; i++)
            xnb.Id(1 + bones.Length + i);
        for (int i = 0; i < bones.Length; i++)
        {
            Bone b = bones[i];
            // The inverse bind pose undoes the bone's translation; no stand-in bone hangs off
            // another that moves it.
            float[] inverse = [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, -b.Translation[0], -b.Translation[1], -b.Translation[2], 1];
            xnb.Id(bone).Bytes(BitConverter.GetBytes((ushort)i)).String(b.Name)
                .Bytes(Install.Floats([.. b.Translation, .. b.Orientation, 1, 1, 1])).Bytes(Install.Floats(inverse))
                .Id(b.Parent < 0 ? 0 : 1 + b.Parent);
            int[] children = [.. Enumerable.Range(0, bones.Length).Where(c => bones[c].Parent == i)];
            xnb.UInt((uint)children.Length);
            foreach (int child in children)
                xnb.Id(1 + child);
        }
        foreach ((string name, float duration) in clips)
            xnb.Id(clip).String(name).Bytes(Install.Floats(duration)).UInt(0);
        return xnb.Uncompressed();
    }

    /// <summary>
    /// A PolygonHead bitmap font over the printable ASCII letters, its atlas an external
    /// reference beside it: every glyph is the atlas's one cell, half as wide as high.
    /// </summary>
    private static byte[] Font(string atlas, int height)
    {
        var xnb = new XnbWriter();
        int font = xnb.Reader("PolygonHead.Pipeline.BitmapFontReader, PolygonHead");
        int reference = xnb.Reader("Microsoft.Xna.Framework.Content.ExternalReferenceReader");
        int width = height / 2;
        // The line height, the baseline, the stand-in for a missing letter, then the atlas.
        xnb.Id(font).Int(height).Int(height * 3 / 4).Bytes("?"u8.ToArray()).Id(reference).String(atlas);
        xnb.UInt(127 - 32);
        for (char c = ' '; c < (char)127; c++)
            xnb.Bytes([(byte)c]).Int(0).Int(0).Int(width).Int(height).Int(width).Int(0).Bytes([0]);
        return xnb.UInt(0).Uncompressed(); // no kerning
    }
}
