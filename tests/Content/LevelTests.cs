/*
 * Feeds XML text through LevelReader and SceneReader, each paired with the content path the file
 * would have, and checks the definitions they build: relative paths resolved against that path,
 * ids lower-cased, absent attributes given defaults. Theories edit a fixture with one string
 * replacement per row and expect an InvalidDataException whose message names the fault.
 */
using System.Text;
using TelreLin.Content;
using TelreLin.Content.Levels;
using Xunit;

namespace TelreLin.Tests.Content;

public class LevelTests
{
    /// <summary>
    /// Readers take a stream, so each read gets the fixture freshly encoded as UTF-8.
    /// </summary>
    private static MemoryStream Xml(string text) => new(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Mixes path separators, a parent-relative scene and an XML comment; the two-scene assertion
    /// shows the comment is skipped.
    /// </summary>
    private const string Level = """
        <?xml version="1.0" encoding="utf-8"?>
        <Level>
          <Name>#lvl_havindr</Name>
          <Description>#lvl_havindr_d</Description>
          <Loading>#loading_havindr</Loading>
          <Start scene="Courtyard" area="start" spawnFairy="false"/>
          <Dialogs>Dialogs\Havindr.xml</Dialogs>
          <Scenes>
            <!-- the way in -->
            <Scene>Scenes/Courtyard.xml</Scene>
            <Scene>../Shared/Tower.xml</Scene>
          </Scenes>
          <AllowedAvatars><Avatar>Wizard</Avatar></AllowedAvatars>
        </Level>
        """;

    [Fact]
    public void LevelFileReadsIntoItsDefinitionWithPathsResolvedAgainstIt()
    {
        LevelDefinition level = LevelReader.Read(Xml(Level), "Levels/Chapter1/Havindr.xml");

        Assert.Equal(("#lvl_havindr", "#lvl_havindr_d", "#loading_havindr"), (level.Name, level.ShortDescription, level.Loading));
        // Paths resolve against the level file's folder: Scenes/Courtyard.xml stays under
        // Levels/Chapter1 and ../Shared/Tower.xml climbs to Levels/Shared.
        Assert.Equal(["Levels/Chapter1/Scenes/Courtyard.xml", "Levels/Shared/Tower.xml"], level.Scenes);
        // The backslash in the Dialogs path comes out as a forward slash.
        Assert.Equal("Levels/Chapter1/Dialogs/Havindr.xml", level.Dialogs);
        // The scene name is lower-cased, and SpawnPlayers reads true though Start never sets it.
        Assert.Equal(("courtyard", "start", false, true), (level.Start.Scene, level.Start.Area, level.Start.SpawnFairy, level.Start.SpawnPlayers));
        Assert.Equal(["wizard"], level.AllowedAvatars);
    }

    /// <summary>
    /// In the third row, three parent steps from Levels/Chapter1 climb above the content root; the
    /// last row deletes the closing tag.
    /// </summary>
    [Theory]
    [InlineData("<Name>#lvl_havindr</Name>", "", "the level's <Name> is missing or empty")]
    [InlineData("<Scene>Scenes/Courtyard.xml</Scene>", "<Area/>", "<Area> where a <Scene> is expected in <Scenes>")]
    [InlineData("<Scene>../Shared/Tower.xml</Scene>", "<Scene>../../../Tower.xml</Scene>", "\"../../../Tower.xml\" leaves the content directory")]
    [InlineData("</Level>", "", "not valid XML")]
    public void LevelFileWithoutWhatItNeedsIsRefused(string part, string replacement, string message) =>
        Assert.Contains(message, Assert.Throws<InvalidDataException>(
            () => LevelReader.Read(Xml(Level.Replace(part, replacement)), "Levels/Chapter1/Havindr.xml")).Message);

    private const string Scene = """
        <Scene forceNavMesh="true">
          <Model>..\Models\Courtyard</Model>
          <Fog start="10" end="50.5" color="0.5,0.5,1"/>
          <Bloom threshold="0.6" multiplyer="2"/>
          <Reverb roomType="Cave" mix="0.25"/>
          <SkyMap color="1,0.5,0.25">../Textures/Sky</SkyMap>
          <Trigger id="Gate" autorun="false" repeat="true">
            <If><InArea area="gate"/></If>
            <Then><Spawn type="goblin"/><Looped><Wait time="1"/></Looped></Then>
          </Trigger>
          <OnInteract locator="Lever" type="pick_up" animHighlight="Door/Open, Lid"><Open/></OnInteract>
        </Scene>
        """;

    [Fact]
    public void SceneFileReadsIntoItsDefinitionAndSettings()
    {
        SceneDefinition scene = SceneReader.Read(Xml(Scene), "Levels/Scenes/Courtyard.xml");

        // With no name in the XML, the scene takes Courtyard from its file name, lower-cased; the
        // Model path resolves against Levels/Scenes to Levels/Models/Courtyard.
        Assert.Equal(("courtyard", "Levels/Models/Courtyard", true), (scene.Name, scene.Model, scene.ForceNavMesh));
        SceneSettings settings = scene.Settings;
        // A three-part colour gains an alpha of 1.
        Assert.Equal(new FogSettings(10, 50.5f, new(0.5f, 0.5f, 1, 1)), settings.Fog);
        // Threshold and the misspelt multiplier are set; blur keeps the default.
        Assert.Equal(new BloomSettings(0.6f, 2, SceneSettings.Default.Bloom!.Blur), settings.Bloom);
        Assert.Equal((RoomType.Cave, 0.25f), (settings.RoomType, settings.ReverbMix));
        Assert.Equal(new SkyMapSettings("Levels/Textures/Sky", new(1, 0.5f, 0.25f)), settings.SkyMap);
        Assert.Equal(SceneSettings.Default.Filter, settings.Filter);

        TriggerDefinition trigger = Assert.Single(scene.Triggers);
        // The id Gate is lower-cased and keyed by LegacyStringHash of that form; repeat="true" is
        // expected as a Repeat of 0.
        Assert.Equal(("gate", LegacyStringHash.Compute("gate"), false, 0f), (trigger.Id, trigger.Key, trigger.AutoRun, trigger.Repeat));
        Assert.Equal("InArea", Assert.Single(Assert.Single(trigger.Conditions)).Name);
        // Looped adds no action of its own: its Wait joins the regular list flagged as looped.
        Assert.Equal([("Spawn", false), ("Wait", true)], trigger.Actions.Regular.Select(a => (a.Node.Name, a.Looped)));
        InteractableDefinition lever = Assert.Single(scene.Interactables);
        Assert.Equal(("lever", InteractType.Pick_Up), (lever.Locator, lever.Type));
        // The list splits at commas and is trimmed, then splits at slashes, with each name
        // lower-cased.
        Assert.Equal([["door", "open"], ["lid"]], lever.AnimHighlight);
    }

    /// <summary>
    /// The fourth row's locator Gate matches the trigger id gate, so triggers and interactables
    /// share one key space that ignores case.
    /// </summary>
    [Theory]
    [InlineData("<Model>..\\Models\\Courtyard</Model>", "", "the scene has no <Model>")]
    [InlineData("<Bloom ", "<Glow ", "unknown scene element <Glow>")]
    [InlineData("repeat=\"true\"", "repeat=\"true\" delay=\"2\"", "unexpected attribute \"delay\" on a trigger")]
    [InlineData("locator=\"Lever\"", "locator=\"Gate\"", "two triggers or interactables share the key")]
    [InlineData("start=\"10\"", "start=\"ten\"", "\"ten\" is not a number")]
    public void SceneFileWithAFaultIsRefused(string part, string replacement, string message) =>
        Assert.Contains(message, Assert.Throws<InvalidDataException>(
            () => SceneReader.Read(Xml(Scene.Replace(part, replacement)), "Levels/Scenes/Courtyard.xml")).Message);

    /// <summary>
    /// Comments inside Looped and Random must not count: regular actions stay Spawn and Wait, and
    /// the one random block holds only Open and Close.
    /// </summary>
    [Fact]
    public void CommentsAmongLoopedAndRandomActionsAreSkipped()
    {
        SceneDefinition scene = SceneReader.Read(Xml(Scene.Replace("<Looped><Wait time=\"1\"/></Looped>",
            "<Looped><!-- idle --><Wait time=\"1\"/></Looped><Random><!-- one of --><Open/><Close/></Random>")), "Levels/Scenes/Courtyard.xml");

        ActionBlock actions = Assert.Single(scene.Triggers).Actions;
        Assert.Equal([("Spawn", false), ("Wait", true)], actions.Regular.Select(a => (a.Node.Name, a.Looped)));
        Assert.Equal(2, Assert.Single(actions.Random).Actions.Count);
    }
}
