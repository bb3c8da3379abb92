/*
 * Tests of the viewer's scene catalog, which ViewerGame.Open builds from a content folder. Each
 * test writes level and scene files into its own temporary folder with Write, opens the catalog,
 * and checks the scenes it lists, name lookups and the problems it collects. Dispose deletes the
 * folder afterwards.
 */
using TelreLin.Game.Viewer;
using Xunit;

namespace TelreLin.Tests.Game;

/// <summary>The viewer's catalog of a content folder: the scenes its levels name, found by name.</summary>
public sealed class ViewerCatalogTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    readonly string content = Directory.CreateTempSubdirectory("telrelin-viewer-").FullName;

    public void Dispose() => Directory.Delete(content, recursive: true);

    void Write(string path, string text)
    {
        string full = Path.Combine(content, path);
        // Parent folders are made first, because File.WriteAllText throws when the directory is
        // missing.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    /// <summary>A level file as the game writes one, naming its scenes relative to itself.</summary>
    static string Level(params string[] scenes) =>
        "<Level><Name>test</Name><Description>d</Description><Loading>l</Loading><Scenes>" +
        string.Concat(scenes.Select(s => $"<Scene>{s}</Scene>")) + "</Scenes></Level>";

    [Fact]
    public void TheCatalogListsEachSceneOnceAndRefusesANameItLacks()
    {
        Write("Levels/Chapter1/ch1.lvl", Level("Scenes/hall.xml", "Scenes/yard.xml"));
        // Model paths are relative to the scene file: three levels up from Levels/Chapter1/Scenes
        // is the content root, so the catalog reads this as Models/Hall.
        Write("Levels/Chapter1/Scenes/hall.xml", "<Scene><Model>../../../Models/Hall</Model></Scene>");
        Write("Levels/Chapter1/Scenes/yard.xml", "<Scene><Model>../../../Models/Yard</Model></Scene>");
        // A second level naming a scene already listed does not list it again.
        Write("Levels/Chapter1/ch1b.lvl", Level("Scenes/yard.xml"));

        (SceneCatalog catalog, _) = ViewerGame.Open(content);

        Assert.Equal(["hall", "yard"], catalog.Scenes.Select(s => s.Scene));
        Assert.All(catalog.Scenes, s => Assert.Equal("ch1", s.Level));
        Assert.Equal("Models/Yard", catalog.Scenes[1].Model, ignoreCase: true);
        Assert.Empty(catalog.Problems);
        // Lookup ignores case; the test expects null to pick the first scene and an unknown name
        // to give -1.
        Assert.Equal(1, catalog.Find("YARD"));
        Assert.Equal(0, catalog.Find(null));
        Assert.Equal(-1, catalog.Find("cellar"));
    }

    [Fact]
    public void ALevelOrSceneThatDoesNotReadIsAProblemNotTheEndOfTheCatalog()
    {
        // missing.xml is never written, so it fails to read; with the cut-off broken.lvl that
        // makes two problems, while hall is still listed.
        Write("Levels/good.lvl", Level("hall.xml", "missing.xml"));
        Write("Levels/hall.xml", "<Scene><Model>../Models/Hall</Model></Scene>");
        Write("Levels/broken.lvl", "<Level><Name>");

        (SceneCatalog catalog, _) = ViewerGame.Open(content);

        Assert.Equal(["hall"], catalog.Items.Select(s => s.Scene));
        Assert.Equal(2, catalog.Problems.Count);
        Assert.Contains(catalog.Problems, p => p.StartsWith("Levels/broken.lvl", StringComparison.OrdinalIgnoreCase));
    }
}
