/*
 * Writes small content folders through ContentFolder and loads them as a DialogCollection or a
 * StringTable. The tests check parsed values, defaults for what a file leaves out, and that each
 * fault is an InvalidDataException naming its file. Loading a level's dialog file also reads the
 * fairy file at DialogCollection.FairyDialogs, and a language's table gathers the loctable files
 * in its folder, with English as the fallback.
 */
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Localization;
using TelreLin.Content.Magicka;
using Xunit;

namespace TelreLin.Tests.Content;

/// <summary>The texts a level shows: its dialogs and the string tables of each language.</summary>
public class TextTests
{
    /// <summary>
    /// Leaves focus, the second line's ttl and its bank unset so the fact can check their defaults.
    /// </summary>
    private const string LevelDialogs = """
        <Dialogs>
          <Dialog id="Greeting" iconText="talk" repeatFrom="1">
            <Interact lock="true" count="2">
              <message character="Vlad" width="400">
                <Line ttl="3" anim="talk_casual0" sound="music/theme">#greet,Vlad,3</Line>
                <Line sound="hello">#bye</Line>
              </message>
            </Interact>
          </Dialog>
        </Dialogs>
        """;

    private const string FairyDialogs = """<Dialogs><Dialog id="fairy_hint"><Interact><message><Line>#hint</Line></message></Interact></Dialog></Dialogs>""";

    [Fact]
    public void LevelDialogsLoadWithTheFairyDialogs()
    {
        using var folder = new ContentFolder()
            .Write("Levels/Dialogs/Havindr.xml", LevelDialogs)
            .Write(DialogCollection.FairyDialogs, FairyDialogs);

        // Count 2 is Greeting plus the fairy file's fairy_hint, both read in the one call.
        DialogCollection dialogs = DialogCollection.Load(folder.Files, "Levels/Dialogs/Havindr.xml");

        Assert.Equal(2, dialogs.Count);
        // Lookup ignores case.
        Assert.True(dialogs.TryGet("GREETING", out DialogDefinition? greeting));
        Assert.Equal((InteractType.Talk, 1), (greeting!.IconText, greeting.RepeatFrom));
        DialogInteract interact = Assert.Single(greeting.Interacts);
        // FocusOwner reads true though Interact does not set it.
        Assert.Equal((true, true, 2), (interact.Lock, interact.FocusOwner, interact.Count));
        DialogMessage message = Assert.Single(interact.Messages);
        Assert.Equal(("vlad", 400), (message.Character, message.Width));
        DialogLine first = message.Lines[0], second = message.Lines[1];
        // music/theme splits at the slash into the Music bank and the cue theme.
        Assert.Equal(("#greet", SoundBanks.Music, "theme", Animation.talk_casual0, 3f),
            (first.Key, first.Bank, first.Sound, first.Animation, first.Ttl));
        // #greet,Vlad,3 splits at commas into the key and its arguments, which are lower-cased.
        Assert.Equal(["vlad", "3"], first.Arguments);
        // A cue without a bank keeps the line's default bank.
        Assert.Equal((SoundBanks.Characters, "hello", -1f), (second.Bank, second.Sound, second.Ttl));
        // The fairy dialog is also found by the hash of its lower-cased id.
        Assert.True(dialogs.TryGet(LegacyStringHash.Lower("fairy_hint"), out _));
    }

    /// <summary>
    /// FAIRY_HINT in the last row clashes with the fairy file's fairy_hint whatever the case, and
    /// the message names it lower-cased.
    /// </summary>
    [Theory]
    [InlineData("repeatFrom=\"1\"", "repeatFrom=\"1\" mood=\"sad\"", "unexpected attribute \"mood\" on <Dialog>")]
    [InlineData("sound=\"hello\"", "sound=\"a/b/c\"", "expected [bank/]cue")]
    [InlineData("anim=\"talk_casual0\"", "anim=\"juggle\"", "\"juggle\" is not a Animation")]
    [InlineData("id=\"Greeting\"", "id=\"FAIRY_HINT\"", "dialog \"fairy_hint\" is already defined")]
    public void DialogFilesWithAFaultAreRefusedNamingTheFile(string part, string replacement, string message)
    {
        using var folder = new ContentFolder()
            .Write("Levels/Dialogs/Havindr.xml", LevelDialogs.Replace(part, replacement))
            .Write(DialogCollection.FairyDialogs, FairyDialogs);

        var error = Assert.Throws<InvalidDataException>(() => DialogCollection.Load(folder.Files, "Levels/Dialogs/Havindr.xml"));

        Assert.Contains(message, error.Message);
        // Each message begins with the path of the dialog file at fault.
        Assert.StartsWith("Levels/", error.Message);
    }

    /// <summary>
    /// Builds an XML Spreadsheet workbook with a Key/Text header row, then one row per pair; the
    /// header is not counted as an entry.
    /// </summary>
    private static string Table(params (string Key, string Text)[] rows) => $"""
        <?xml version="1.0"?>
        <Workbook xmlns="urn:schemas-microsoft-com:office:spreadsheet" xmlns:ss="urn:schemas-microsoft-com:office:spreadsheet">
          <Worksheet ss:Name="Strings"><Table>
            <Row><Cell><Data ss:Type="String">Key</Data></Cell><Cell><Data ss:Type="String">Text</Data></Cell></Row>
            {string.Concat(rows.Select(r => $"<Row><Cell><Data ss:Type=\"String\">{r.Key}</Data></Cell><Cell><Data ss:Type=\"String\">{r.Text}</Data></Cell></Row>"))}
          </Table></Worksheet>
        </Workbook>
        """;

    [Fact]
    public void StringTableOfTheLanguageLoadsWithEnglishAsTheFallback()
    {
        using var folder = new ContentFolder()
            .Write("Languages/eng/Menu.loctable.xml", Table(("#menu_start", "Start"), ("#menu_title", "Play #menu_start;?\\nNow")))
            .Write("Languages/eng/Level.loctable.xml", Table(("#lvl_havindr", "Havindr"), ("#empty", "")))
            .Write("Languages/ger/Menu.loctable.xml", Table(("#menu_start", "Los")));
        ContentFileSystem files = folder.Files;

        Assert.Equal(["eng", "ger"], LanguagePack.Available(files).Order());
        StringTable german = LanguagePack.Load(files, "GER");
        // Codes ignore case, and fre has no folder, so it gets the English table.
        StringTable english = LanguagePack.Load(files, "fre");

        Assert.Equal("Los", german.Get("#menu_start"));
        // Three of the four English rows count; #empty, with its empty text, is left out.
        Assert.Equal(3, english.Count);
        Assert.Equal("Havindr", english.Get("#LVL_HAVINDR"));
        // GetWithReferences replaces #menu_start; with its text but keeps the backslash-n as
        // written; Get keeps the reference and turns backslash-n into a newline.
        Assert.Equal("Play Start?\\nNow", english.GetWithReferences(StringTable.Id("#menu_title")));
        Assert.Equal("Play #menu_start;?\nNow", english.Get("#menu_title"));
        // The empty-text key reads as NOT FOUND followed by its id.
        Assert.Equal("NOT FOUND: " + StringTable.Id("#empty"), english.Get("#empty"));
    }

    [Fact]
    public void BrokenStringTableIsRefusedNamingTheFile()
    {
        using var folder = new ContentFolder().Write("Languages/eng/Menu.loctable.xml", "<Workbook><Worksheet>");

        var error = Assert.Throws<InvalidDataException>(() => LanguagePack.Load(folder.Files, "eng"));

        // The message is the file path, a colon, then the reason.
        Assert.StartsWith("Languages/eng/Menu.loctable.xml: the string table is not valid XML", error.Message);
    }

    [Fact]
    public void ACommentInAMessageIsNoLine()
    {
        // An XML comment placed before the second Line must not become a line.
        using var folder = new ContentFolder()
            .Write("Levels/Dialogs/Havindr.xml", LevelDialogs.Replace("<Line sound=\"hello\">", "<!-- farewell --><Line sound=\"hello\">"))
            .Write(DialogCollection.FairyDialogs, FairyDialogs);

        DialogCollection dialogs = DialogCollection.Load(folder.Files, "Levels/Dialogs/Havindr.xml");

        Assert.True(dialogs.TryGet("greeting", out DialogDefinition? greeting));
        Assert.Equal(["#greet", "#bye"], greeting!.Interacts[0].Messages[0].Lines.Select(l => l.Key));
    }
}
