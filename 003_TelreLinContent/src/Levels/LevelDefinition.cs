/*
 * Turns a level's XML file into an immutable LevelDefinition record. LevelReader.Read walks the
 * children of the first Level element and matches their names case-insensitively, collecting text
 * fields, start settings, scene and dialog paths, and avatar data. Required fields are checked
 * only after the whole element has been walked, so any missing one throws InvalidDataException.
 * Dialog and scene paths are resolved against the level file's own path through
 * SceneReader.Resolve.
 */
namespace TelreLin.Content.Levels;

using System.Collections.Immutable;
using System.IO;
using System.Xml;

/// <summary>One level - the XML at the root of a <c>.xml</c> file.</summary>
public sealed record LevelDefinition(string Name, string Description, string ShortDescription,
                                     string Loading, LevelStart Start, string? Dialogs,
                                     IReadOnlyList<string> Scenes, string PreferredAvatar,
                                     IReadOnlyList<string> AllowedAvatars,
                                     IReadOnlyList<AvatarItem> AdditionalItems)
{
    /// <summary>
    /// Used as the preferred avatar when the level has no PreferredAvatar element.
    /// </summary>
    public const string DefaultAvatar = "wizard";

    /// <summary>
    /// These initializers capture the constructor arguments, so positional construction also goes
    /// through ReadOnly.List; the init accessors below do the same for values set in object
    /// initializers or with-expressions.
    /// </summary>
    private readonly IReadOnlyList<string> scenes = ReadOnly.List(Scenes);
    private readonly IReadOnlyList<string> allowedAvatars = ReadOnly.List(AllowedAvatars);
    private readonly IReadOnlyList<AvatarItem> additionalItems = ReadOnly.List(AdditionalItems);

    public IReadOnlyList<string> Scenes
    {
        get => scenes;
        init => scenes = ReadOnly.List(value);
    }

    public IReadOnlyList<string> AllowedAvatars
    {
        get => allowedAvatars;
        init => allowedAvatars = ReadOnly.List(value);
    }

    public IReadOnlyList<AvatarItem> AdditionalItems
    {
        get => additionalItems;
        init => additionalItems = ReadOnly.List(value);
    }
}

/// <summary>Reads a level's <c>.xml</c> into a <see cref="LevelDefinition"/>.</summary>
public static class LevelReader
{
    /// <summary>
    /// The path is checked for null before the stream is touched and is used only to resolve
    /// relative dialog and scene paths.
    /// </summary>
    public static LevelDefinition Read(Stream stream, string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // Only the first Level child is read; any later ones are ignored.
        XmlNode root = LegacyXml.Children(LegacyXml.Load(stream, "level"), "Level").FirstOrDefault()
            ?? throw new InvalidDataException("no Level element in the level file");

        string? name = null;
        string? description = null;
        string? shortDescription = null;
        string? loading = null;
        string? dialogs = null;
        string preferredAvatar = LevelDefinition.DefaultAvatar;
        LevelStart start = LevelStart.Default;
        var scenes = new List<string>();
        var allowedAvatars = new List<string>();
        var additionalItems = new List<AvatarItem>();

        // Once <Scenes> has been read, any later <Name>, <Description> or
        // <Loading> is ignored.
        bool scenesRead = false;

        // Unknown elements are skipped. A repeated scalar element overwrites the earlier value,
        // while list elements append, so two Scenes blocks contribute all of their scenes.
        foreach (XmlNode node in root.ChildNodes)
        {
            switch (node.Name.ToLowerInvariant())
            {
                case "name":
                    if (!scenesRead)
                    {
                        name = node.InnerText;
                    }
                    break;
                case "description":
                    if (!scenesRead)
                    {
                        description = node.InnerText;
                    }
                    break;
                case "shortdescription":
                    shortDescription = node.InnerText;
                    break;
                case "loading":
                    if (!scenesRead)
                    {
                        loading = node.InnerText;
                    }
                    break;
                case "start":
                    // The current start is passed in, so attributes from several Start elements
                    // merge and a later attribute overrides an earlier one.
                    start = ReadStart(node, start);
                    break;
                case "dialogs":
                    dialogs = Resolve(path, node.InnerText);
                    break;
                case "scenes":
                    scenes.AddRange(ReadScenes(node, path));
                    scenesRead = true;
                    break;
                case "preferredavatar":
                    // An empty PreferredAvatar throws rather than falling back to the default; the
                    // value is stored lowercased.
                    preferredAvatar = Required(node.InnerText, "PreferredAvatar").ToLowerInvariant();
                    break;
                case "allowedavatars":
                    allowedAvatars.AddRange(ReadAvatars(node));
                    break;
                case "additionalitems":
                    additionalItems.AddRange(ReadItems(node));
                    break;
            }
        }

        // Description is validated before Name, so a file missing both reports Description.
        description = Required(description, "Description");
        name = Required(name, "Name");
        // An absent or empty ShortDescription falls back to the full description.
        string shortText = string.IsNullOrEmpty(shortDescription) ? description : shortDescription;
        string loadingText = Required(loading, "Loading");

        // Every text field is validated first, so an empty scene list is reported only when
        // everything else is present.
        return scenes.Count > 0
            ? new LevelDefinition(name, description, shortText, loadingText, start, dialogs,
                                  scenes, preferredAvatar, allowedAvatars, additionalItems)
            : throw new InvalidDataException("the level has no scenes");
    }

    /// <summary>
    /// Each recognised attribute produces a new copy through a with-expression. Scene is lowercased
    /// while Area keeps its case, and ForceCamera stays null unless the attribute appears.
    /// </summary>
    private static LevelStart ReadStart(XmlNode node, LevelStart start)
    {
        foreach (XmlAttribute attribute in LegacyXml.AttributesOf(node))
        {
            start = attribute.Name.ToLowerInvariant() switch
            {
                "scene" => start with { Scene = attribute.Value.ToLowerInvariant() },
                "area" => start with { Area = attribute.Value },
                "spawnplayers" => start with { SpawnPlayers = LegacyXml.Bool(attribute.Value) },
                "noitems" => start with { NoItems = LegacyXml.Bool(attribute.Value) },
                "forcecamera" => start with { ForceCamera = LegacyXml.Bool(attribute.Value) },
                "spawnfairy" => start with { SpawnFairy = LegacyXml.Bool(attribute.Value) },
                _ => start
            };
        }
        return start;
    }

    /// <summary>
    /// Although this is a lazy iterator, AddRange enumerates it at once, so its exceptions surface
    /// inside Read.
    /// </summary>
    private static IEnumerable<string> ReadScenes(XmlNode node, string path)
    {
        foreach (XmlNode scene in node.ChildNodes)
        {
            if (scene is XmlComment)
            {
                continue;
            }
            // Comments are allowed between scenes, but any other node that is not a Scene element
            // rejects the whole file.
            if (!LegacyXml.Is(scene, "Scene") || scene is not XmlElement)
            {
                throw new InvalidDataException("<" + scene.Name + "> where a <Scene> is expected in <Scenes>");
            }
            yield return Resolve(path, Required(scene.InnerText, "Scene"));
        }
    }

    /// <summary>
    /// ToArray forces evaluation here, so an empty Avatar throws while Read runs.
    /// </summary>
    private static IEnumerable<string> ReadAvatars(XmlNode node) =>
        LegacyXml.Children(node, "Avatar")
                 .Select(a => Required(a.InnerText, "Avatar").ToLowerInvariant())
                 .ToArray();

    /// <summary>
    /// An Item missing a non-empty item or bone attribute is skipped silently rather than rejected.
    /// </summary>
    private static IEnumerable<AvatarItem> ReadItems(XmlNode node)
    {
        foreach (XmlNode item in LegacyXml.Children(node, "Item").Where(c => c is XmlElement))
        {
            string? itemName = null;
            string? bone = null;
            foreach (XmlAttribute attribute in LegacyXml.AttributesOf(item))
            {
                if (LegacyXml.Is(attribute, "item"))
                {
                    itemName = attribute.Value;
                }
                else if (LegacyXml.Is(attribute, "bone"))
                {
                    bone = attribute.Value;
                }
            }
            if (!string.IsNullOrEmpty(itemName) && !string.IsNullOrEmpty(bone))
            {
                yield return new AvatarItem(itemName, bone);
            }
        }
    }

    /// <summary>
    /// Treats null and empty alike and names the element in the error message.
    /// </summary>
    private static string Required(string? text, string element) =>
        string.IsNullOrEmpty(text) ? throw new InvalidDataException("the level's <" + element + "> is missing or empty") : text;

    private static string Resolve(string path, string relative) => SceneReader.Resolve(path, relative);
}
