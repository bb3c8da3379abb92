/*
 * Builds a SceneDefinition from a scene XML stream in one pass over the first Scene element's
 * children. Model, ruleset, wave, trigger and interactable elements go to their readers, and every
 * other node goes to SceneSettingsReader.Apply, which folds it into the settings or throws.
 * Triggers and interactables share one key set, and every path in the file goes through Resolve.
 */
using System.Xml;
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Levels;

/// <summary>
/// Reads a scene file into a <see cref="SceneDefinition"/>.
/// </summary>
public static class SceneReader
{
    /// <param name="path">
    /// The scene file's content path; every path inside the file is resolved against it.
    /// </param>
    public static SceneDefinition Read(Stream stream, string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        XmlNode scene = LegacyXml.Children(LegacyXml.Load(stream, "scene"), "Scene").FirstOrDefault()
            ?? throw new InvalidDataException("no Scene element in the scene file");

        bool forceNavmesh = false, forceCamera = false;
        foreach (var attr in LegacyXml.AttributesOf(scene))
            if (LegacyXml.Is(attr, "forcenavmesh")) forceNavmesh = LegacyXml.Bool(attr.Value);
            else if (LegacyXml.Is(attr, "forcecamera")) forceCamera = LegacyXml.Bool(attr.Value);

        // Each unmatched child replaces the settings with an updated copy, so later elements
        // override earlier ones.
        SceneSettings settings = SceneSettings.Default;
        string? model = null;
        RulesetDefinition? ruleset = null;
        var waves = new List<WaveDefinition>();
        var triggers = new List<TriggerDefinition>();
        var interactables = new List<InteractableDefinition>();
        // A trigger with no id and an interactable with no locator both get key 0, so any two of
        // them in one scene make the read fail.
        var keys = new HashSet<int>();

        foreach (XmlNode node in scene.ChildNodes)
        {
            if (node is XmlComment)
                continue;

            switch (node.Name.ToLowerInvariant())
            {
                case "model":
                    model = Resolve(path, node.InnerText);
                    break;

                case "ruleset":
                    var rs = ReadRuleset(node);
                    // A Ruleset with no recognised type is skipped, which keeps any earlier
                    // ruleset and its waves.
                    if (rs is null)
                        break;

                    // Last one wins entirely - waves and all.
                    ruleset = rs;
                    waves.Clear();
                    break;

                // A wave that comes before a Survival ruleset, or under another ruleset type,
                // falls to the default branch, where Apply throws for the unknown name.
                case "wave" when ruleset is { Type: RulesetType.Survival }:
                    waves.Add(ReadWave(node));
                    break;

                case "trigger":
                    var trigger = TriggerReader.ReadTrigger(node);
                    triggers.Add(Unique(trigger, trigger.Key, keys));
                    break;

                case "oninteract":
                    var interact = TriggerReader.ReadInteractable(node);
                    interactables.Add(Unique(interact, interact.Key, keys));
                    break;

                default:
                    settings = SceneSettingsReader.Apply(settings, node, path);
                    break;
            }
        }

        // Splits on either separator and drops the extension, so "Levels/Tower.Scene" gives
        // "tower".
        string name = Path.GetFileNameWithoutExtension(
            path.Split('/', '\\').Last()).ToLowerInvariant();

        // Model is checked only after all children are read, so its position among them does not
        // matter.
        return new SceneDefinition(
            name,
            model ?? throw new InvalidDataException("the scene has no <Model>"),
            forceNavmesh, forceCamera, settings, ruleset, waves, triggers, interactables);
    }

    /// <summary>
    /// The last type attribute with a known value wins and unknown values are ignored; with none
    /// the result is null. The whole element, children included, is kept as the ruleset's script.
    /// </summary>
    private static RulesetDefinition? ReadRuleset(XmlNode node)
    {
        RulesetDefinition? result = null;
        foreach (string type in LegacyXml.Attributes(node, "type"))
            if (type.ToLowerInvariant() switch
            {
                "survival" => RulesetType.Survival,
                "timedobjective" => RulesetType.TimedObjective,
                "versus" => RulesetType.Versus,
                _ => (RulesetType?)null,
            } is { } kind)
                result = new RulesetDefinition(kind, ScriptNode.From(node));
        return result;
    }

    private static WaveDefinition ReadWave(XmlNode node)
    {
        var blocks = new List<WaveBlock>();
        foreach (XmlNode child in node.ChildNodes)
        {
            if (child is XmlComment)
                continue;

            // An area of "any", in any case, becomes null, and delay defaults to 0; other
            // attributes are ignored.
            string? area = null;
            float delay = 0;
            foreach (var attr in LegacyXml.AttributesOf(child))
                if (LegacyXml.Is(attr, "area"))
                    area = attr.Value.Equals("any", StringComparison.OrdinalIgnoreCase) ? null : attr.Value;
                else if (LegacyXml.Is(attr, "delay"))
                    delay = LegacyXml.Float(attr.Value);

            var actions = TriggerReader.ReadActions(child);
            // Only plain random groups are limited: two <Random> children throw, but one plain
            // group and one inside <Looped> pass.
            if (actions.Random.Count(g => !g.Looped) > 1)
                throw new InvalidDataException("a survival wave block cannot choose between random groups");

            blocks.Add(new WaveBlock(area, delay, actions));
        }
        return new WaveDefinition(blocks);
    }

    private static T Unique<T>(T item, int key, HashSet<int> keys)
    {
        // Repeated ids fail here, and so would two different ids whose hashes coincide.
        if (!keys.Add(key))
            throw new InvalidDataException($"two triggers or interactables share the key {key}");
        return item;
    }

    /// <summary>
    /// For example, "sky/clouds. " becomes "sky/clouds", while ".." keeps its dots. A path of only
    /// spaces ends up empty and throws.
    /// </summary>
    internal static string Resolve(string path, string relative)
    {
        // Trailing spaces are not part of the path.
        string p = relative.TrimEnd(' ');

        // Trailing dots are stripped too, but only when the last segment is more
        // than dots, so that the name does not vanish.
        string[] parts = p.Split('/', '\\');
        if (parts[^1].Trim('.').Length > 0)
            p = p.TrimEnd(' ', '.');

        if (p.Length == 0)
            throw new InvalidDataException("empty path");

        return ContentFileSystem.Combine(path, p)
            ?? throw new InvalidDataException($"\"{relative}\" leaves the content directory");
    }
}
