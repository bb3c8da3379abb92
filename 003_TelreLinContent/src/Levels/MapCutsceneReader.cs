using System.Numerics;
using System.Xml;
using TelreLin.Content.Magicka;

namespace TelreLin.Content.Levels;

/// <summary>
/// Reads <c>Levels/Cutscenes.xml</c>, the map cutscenes the chapters open with:
/// <code>
/// &lt;Cutscenes&gt;
///   &lt;Cutscene level="3" sound="default/cuts_ch4" subtitles="#cutscene_ch4" duration="12"&gt;
///     &lt;CameraEvent time="0" position="1000,300" zoom="1"/&gt;
///     &lt;CameraEvent time="8" position="1400,620" zoom="2"/&gt;
///   &lt;/Cutscene&gt;
/// &lt;/Cutscenes&gt;
/// </code>
/// Names match in any letter case and numbers are read in the invariant culture, as in the other
/// level files; attributes the reader does not know are passed over.
/// </summary>
public static class MapCutsceneReader
{
    /// <summary>The narration's bank when its sound names none.</summary>
    private const SoundBanks NarrationBank = SoundBanks.Default;

    /// <summary>The cutscenes of the file, keyed by the chapter (<c>level</c>) each opens.</summary>
    /// <exception cref="InvalidDataException">
    /// The file is not valid XML, has no <c>Cutscenes</c> element, holds another element where a
    /// cutscene or a camera event is expected, lacks a level or a time, or gives a level twice.
    /// </exception>
    public static IReadOnlyDictionary<int, MapCutscene> Read(Stream stream)
    {
        XmlElement document = LegacyXml.Load(stream, "cutscene file");
        XmlNode cutscenes = LegacyXml.Children(document, "Cutscenes").FirstOrDefault()
            ?? throw new InvalidDataException("no Cutscenes element in the cutscene file");

        Dictionary<int, MapCutscene> read = new();
        foreach (XmlNode node in Children(cutscenes, "Cutscene"))
        {
            int level = LegacyXml.Int(Required(node, "level"));
            if (!read.TryAdd(level, ReadCutscene(node)))
                throw new InvalidDataException($"two cutscenes for level {level}");
        }
        return ReadOnly.Dictionary<int, MapCutscene>(read);
    }

    private static MapCutscene ReadCutscene(XmlNode node)
    {
        List<CameraKey<Vector2>> position = new();
        List<CameraKey<float>> zoom = new();
        foreach (XmlNode camera in Children(node, "CameraEvent"))
        {
            // One event sets whichever of the two it names, at its time.
            float time = LegacyXml.Float(Required(camera, "time"));
            foreach (string value in LegacyXml.Attributes(camera, "position"))
                position.Add(new(time, Pair(value)));
            foreach (string value in LegacyXml.Attributes(camera, "zoom"))
                zoom.Add(new(time, LegacyXml.Float(value)));
        }

        // The keys are eased in time order whatever order the file gives them in; OrderBy keeps
        // keys of one time in the file's order.
        position = [.. position.OrderBy(k => k.Time)];
        zoom = [.. zoom.OrderBy(k => k.Time)];

        SoundBanks bank = NarrationBank;
        string? cue = null;
        foreach (string value in LegacyXml.Attributes(node, "sound"))
        {
            // "bank/cue" names its bank; a cue alone is in the narration's bank.
            string[] parts = value.ToLowerInvariant().Split('/');
            (bank, cue) = parts.Length switch
            {
                1 => (NarrationBank, parts[0]),
                2 => (LegacyXml.Enum<SoundBanks>(parts[0]), parts[1]),
                _ => throw new InvalidDataException($"invalid sound \"{value}\": expected [bank/]cue"),
            };
        }

        // Without a duration of its own the map runs until its last key.
        float duration = LegacyXml.Attributes(node, "duration").Select(LegacyXml.Float).LastOrDefault(
            Math.Max(position.Count > 0 ? position[^1].Time : 0f, zoom.Count > 0 ? zoom[^1].Time : 0f));

        return new MapCutscene(ReadOnly.List(position), ReadOnly.List(zoom), duration, bank, cue,
            LegacyXml.Attributes(node, "subtitles").LastOrDefault());
    }

    /// <summary>"x,y" in map pixels.</summary>
    private static Vector2 Pair(string value)
    {
        string[] parts = value.Split(',');
        if (parts.Length != 2)
            throw new InvalidDataException($"\"{value}\" needs two comma-separated numbers");
        return new Vector2(LegacyXml.Float(parts[0]), LegacyXml.Float(parts[1]));
    }

    private static string Required(XmlNode node, string name) =>
        LegacyXml.Attributes(node, name).LastOrDefault()
            ?? throw new InvalidDataException($"<{node.Name}> has no {name}");

    /// <summary>
    /// The children of <paramref name="parent"/>, each of which must be a <paramref name="name"/>;
    /// comments are skipped.
    /// </summary>
    private static IEnumerable<XmlNode> Children(XmlNode parent, string name) =>
        parent.ChildNodes.Cast<XmlNode>().Where(n => n is not XmlComment).Select(n =>
            n is XmlElement && LegacyXml.Is(n, name)
                ? n
                : throw new InvalidDataException($"{n.NodeType} \"{n.Name}\" where a <{name}> is expected"));
}
