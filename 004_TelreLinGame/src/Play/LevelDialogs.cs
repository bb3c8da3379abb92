using System.IO;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Localization;
using TelreLin.Content.PolygonHead;
using TelreLin.Engine.Text;

namespace TelreLin.Game.Play;

/// <summary>Dialogue assets needed to run one level.</summary>
public sealed record LevelDialogs(DialogCollection Dialogs, StringTable Strings, BitmapFont Wrapping)
{
    /// <summary>The bitmap font of the dialogue window itself.</summary>
    public const string WrappingFont = "Maiandra16";

    /// <summary>The language's own copy of a font, falling back to English names.</summary>
    public static string Font(ContentFileSystem files, string language, string name)
    {
        ArgumentNullException.ThrowIfNull(files);
        string wanted = $"Languages/{language}/Font/{name}";
        // Only the .xnb file is probed, but the returned path has no extension. The English path
        // is returned unchecked, so a font missing in English too fails when it is loaded.
        return files.Exists(wanted + ".xnb") ? wanted : $"Languages/eng/Font/{name}";
    }

    /// <summary>Loads the dialogue, its language's strings and the dialogue window's font.</summary>
    public static LevelDialogs Load(
        ContentFileSystem files, ContentLoader loader, LevelDefinition level, string language)
    {
        ArgumentNullException.ThrowIfNull(loader);
        ArgumentNullException.ThrowIfNull(level);
        // Content that is not a bitmap font throws here. The glyph spacing is looked up by the
        // font's name, not read from the loaded content.
        var font = loader.Load(Font(files, language, WrappingFont)).Root as BitmapFontContent
            ?? throw new InvalidDataException($"{WrappingFont} is not a bitmap font");
        return new LevelDialogs(
            DialogCollection.Load(files, level.Dialogs),
            LanguagePack.Load(files, language),
            new BitmapFont(font, BitmapFont.SpacingOf(WrappingFont)));
    }
}
