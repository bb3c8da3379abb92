// The stand-in Magicka install's writer (see Program.cs): the Tome, the menus, the HUD and their fonts.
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
        MenuTome.Write(install);
        install.Write("Languages/eng/menu.loctable.xml", MenuStrings.Table());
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
