/*
 * Each test gets its own temporary root, which Dispose deletes. The Parse helper passes a lookup
 * that returns null for every variable, so the real environment never reaches the parser. Bad or
 * incomplete flags raise an ArgumentException whose message includes the usage text. A content
 * folder that is needed but missing raises DirectoryNotFoundException, and a content folder with a
 * Content subfolder resolves to that subfolder.
 */
using TelreLin.Game;
using Xunit;

namespace TelreLin.Tests.Launcher;

/// <summary>The command line as <see cref="GameOptions.Parse"/> reads it: the flags, their errors and where the content is.</summary>
public sealed class GameOptionsTests : IDisposable
{
    /// <summary>
    /// As a field initialiser, this gives every test instance a fresh folder under the system temp
    /// path.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("telrelin-options-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    static GameOptions Parse(params string[] args) => GameOptions.Parse(args, _ => null);

    [Fact]
    public void EachFlagIsRead()
    {
        var options = GameOptions.Parse(
            ["--scene", "havindr_1", "--game-camera", "--viewer", "--screenshot", "shot.png", "--placeholder", "--content", root],
            _ => null);

        Assert.Equal(root, options.ContentDirectory);
        Assert.Equal("havindr_1", options.Scene);
        // WantsViewer is true here because the flags ask for one.
        Assert.True(options.GameCamera && options.Viewer && options.Placeholder && options.WantsViewer);
        // The screenshot path is made absolute against the current directory.
        Assert.Equal(Path.GetFullPath("shot.png"), options.Screenshot);
        Assert.False(options.CheckEffects);

        // --level and --check-effects each need a content folder, so both cases pass the root.
        Assert.Equal("ch_havindr", Parse("--level", "ch_havindr", "--content", root).Level);
        Assert.True(Parse("--check-effects", "--content", root).CheckEffects);
        // Nothing asked for: no content, and the placeholder window is what runs.
        Assert.Equal(new GameOptions(null!, false), Parse());
    }

    [Theory]
    [InlineData("--content")]
    [InlineData("--scene")]
    [InlineData("--screenshot", "--viewer")]
    public void AFlagWithoutItsValueIsRefused(params string[] args)
    {
        // Each list ends on a flag with no value to follow; in the last case --viewer is not taken
        // as the screenshot's value.
        var error = Assert.Throws<ArgumentException>(() => Parse(args));
        Assert.Contains("usage: TelreLin", error.Message);
    }

    [Fact]
    public void AnUnknownArgumentIsRefusedByName()
    {
        var error = Assert.Throws<ArgumentException>(() => Parse("--bogus"));
        Assert.StartsWith("unknown argument \"--bogus\"", error.Message);
        Assert.Contains("usage: TelreLin", error.Message);
    }

    [Fact]
    public void ModesThatNeedContentRefuseToRunWithout()
    {
        // Asking to check effects without any content folder fails on the missing directory.
        Assert.Throws<DirectoryNotFoundException>(() => Parse("--check-effects"));
        // A level, like a viewer on the next line, fails as a bad argument when no content is
        // given.
        Assert.Throws<ArgumentException>(() => Parse("--level", "ch_havindr"));
        Assert.Throws<ArgumentException>(() => Parse("--viewer"));
        // A scene rendered to a screenshot fails on the missing directory.
        Assert.Throws<DirectoryNotFoundException>(() => Parse("--scene", "a", "--screenshot", "shot.png"));
        // Checking effects and taking a screenshot together are refused even when the content is
        // present.
        Assert.Throws<ArgumentException>(() => Parse("--check-effects", "--screenshot", "shot.png", "--content", root));
        // A content path that does not exist is refused as a missing directory.
        Assert.Throws<DirectoryNotFoundException>(() => Parse("--content", Path.Combine(root, "absent")));
    }

    [Fact]
    public void MagickaDirStandsInForAMissingContentFlag()
    {
        string other = Directory.CreateDirectory(Path.Combine(root, "other")).FullName;
        // The lookup returns the root only for the content variable and null for everything else.
        Func<string, string?> environment = name => name == GameOptions.ContentVariable ? root : null;

        Assert.Equal(root, GameOptions.Parse([], environment).ContentDirectory);
        // The flag wins over the variable, and a blank variable counts as none.
        Assert.Equal(other, GameOptions.Parse(["--content", other], environment).ContentDirectory);
        // A lookup that returns only whitespace leaves ContentDirectory null.
        Assert.Null(GameOptions.Parse([], _ => "  ").ContentDirectory);
    }

    [Fact]
    public void TheContentSubfolderIsTakenWhenThereIsOne()
    {
        string magicka = Directory.CreateDirectory(Path.Combine(root, "Magicka")).FullName;
        // A plain folder is the content itself.
        Assert.Equal(magicka, Parse("--content", magicka).ContentDirectory);

        string content = Directory.CreateDirectory(Path.Combine(magicka, "Content")).FullName;
        // Once magicka has a Content subfolder, that subfolder is taken.
        Assert.Equal(content, Parse("--content", magicka).ContentDirectory);
        // Pointing straight at the Content subfolder gives the same result.
        Assert.Equal(content, Parse("--content", content).ContentDirectory);
    }
}
