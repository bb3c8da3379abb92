using System.Text;
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Scripting;
using TelreLin.Gameplay;

namespace TelreLin.Tests.Engine;

/// <summary>
/// Small levels made for the scripting tests: scenes read from XML in Magicka's scene format, a
/// content that hands them out by file, and a scene run on its own over an empty world.
/// </summary>
internal sealed class ScriptTestLevel : ILevelContent
{
    private readonly Dictionary<string, SceneDefinition> scenes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads <paramref name="xml"/> as the scene file "levels/test/<paramref name="name"/>.xml".</summary>
    public static SceneDefinition Read(string name, string xml) =>
        SceneReader.Read(new MemoryStream(Encoding.UTF8.GetBytes(xml)), $"levels/test/{name}.xml");

    /// <summary>Adds a scene under its file and returns the file, for a level definition's scene list.</summary>
    public string Add(string name, string xml)
    {
        string file = $"levels/test/{name}.xml";
        scenes[file] = Read(name, xml);
        return file;
    }

    public SceneDefinition Scene(string path) => scenes[path];

    /// <summary>The scenes here have no level model: no geometry, areas or locators.</summary>
    public LevelModelContent Model(string asset) => null!;

    /// <summary>A level of the scenes added, starting in the first.</summary>
    public LevelDefinition Level(params string[] files) =>
        new("test", "", "", "", LevelStart.Default, null, files, LevelDefinition.DefaultAvatar, [], []);

    /// <summary>
    /// A scene running on its own in an empty world, with one trigger area "gate": a 4 by 4 by 4
    /// box from the origin.
    /// </summary>
    public static ScriptScene Run(string xml, ScriptRegistry? registry = null, GameWorld? world = null)
    {
        var places = new ScriptPlaces(
            [new TriggerAreaContent("gate", Microsoft.Xna.Framework.Vector3.Zero, new Microsoft.Xna.Framework.Vector3(4, 4, 4),
                new Microsoft.Xna.Framework.Quaternion(0, 0, 0, 1))],
            []);
        var scene = new ScriptScene(Read("alone", xml), new ScriptLevel(), registry ?? ScriptRegistry.Engine(),
            world ?? new GameWorld(), places: places);
        scene.Enter();
        return scene;
    }

    /// <summary>A level counter, by name.</summary>
    public static int Counter(ScriptLevel level, string name) => level.Counter(ScriptScene.Hash(name));
}
