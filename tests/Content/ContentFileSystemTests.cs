/*
 * Tests how ContentFileSystem turns game paths into paths inside the content folder and finds
 * files there. It also tests the legacy string hash. Paths may use either slash, and any path that
 * leaves the content root comes back null. Lookups ignore letter case, and the lookup tests run
 * against a temporary ContentFolder that is deleted on dispose.
 */
using TelreLin.Content;
using Xunit;

namespace TelreLin.Tests.Content;

public class ContentFileSystemTests
{
    /// <summary>
    /// "Act1\.." cancels out and "." is dropped, so only Levels/Scenes/Bridge.xml remains.
    /// </summary>
    [Theory]
    [InlineData("Levels\\Act1\\..\\Scenes/./Bridge.xml", "Levels/Scenes/Bridge.xml")]
    [InlineData("../Models/Bridge", null)]
    [InlineData("/etc/passwd", null)]
    [InlineData("C:\\Magicka\\Content", null)]
    [InlineData("", null)]
    public void NormalizeKeepsPathsInsideTheContent(string path, string? expected) =>
        Assert.Equal(expected, ContentFileSystem.Normalize(path));

    [Fact]
    public void CombineResolvesAgainstTheReferringFilesFolder()
    {
        // The reference resolves against the referring file's folder: Levels/Act1 plus
        // ../Models/Bridge gives Levels/Models/Bridge.
        Assert.Equal("Levels/Models/Bridge", ContentFileSystem.Combine("Levels/Act1/Bridge.xml", "../Models/Bridge"));
        // A referring file at the root adds no folder.
        Assert.Equal("Textures/Sky", ContentFileSystem.Combine("Sky", "Textures/Sky"));
        // Two steps up from Levels leaves the root, so the result is null.
        Assert.Null(ContentFileSystem.Combine("Levels/Bridge.xml", "../../Outside"));
    }

    [Fact]
    public void FilesAreFoundInAnyLetterCaseAndListedUnderTheFolderAsGiven()
    {
        using var folder = new ContentFolder()
            .Write("Languages/eng/Menu.loctable.xml", "<Workbook/>")
            .Write("Languages/eng/Sub/Deep.txt", "x")
            .Write("Languages/fre/Menu.loctable.xml", "<Workbook/>");
        ContentFileSystem files = folder.Files;

        Assert.True(files.Exists("languages/ENG/menu.LOCTABLE.xml"));
        Assert.False(files.Exists("Languages/ger/Menu.loctable.xml"));
        // Backslashes and a different case still reach the stored file.
        Assert.Equal("<Workbook/>"u8.ToArray(), files.ReadAllBytes("LANGUAGES\\eng\\Menu.loctable.xml"));
        Assert.Throws<FileNotFoundException>(() => files.ReadAllBytes("Languages/eng/None.xml"));
        // The folder part keeps the caller's spelling and the file name keeps its stored case.
        // Sub/Deep.txt is left out when the listing isn't recursive.
        Assert.Equal(["languages/eng/Menu.loctable.xml"], files.ListFiles("languages/eng", recursive: false));
        Assert.Equal(["Languages/eng/Menu.loctable.xml", "Languages/eng/Sub/Deep.txt", "Languages/fre/Menu.loctable.xml"],
            files.ListFiles("Languages", recursive: true));
        // A missing folder lists as empty rather than throwing.
        Assert.Empty(files.ListFiles("Music", recursive: true));
    }

    [Fact]
    public void LegacyHashIsThe32BitFrameworkStringHash()
    {
        // The empty string's hash on the 32-bit .NET Framework.
        Assert.Equal(757602046, LegacyStringHash.Compute(""));
        // Lower folds case before hashing, so any casing of a word matches the hash of its
        // lower-case form.
        Assert.Equal(LegacyStringHash.Compute("wizard"), LegacyStringHash.Lower("WiZaRd"));
        Assert.NotEqual(LegacyStringHash.Compute("ab"), LegacyStringHash.Compute("ba"));
    }
}
