/*
 * Folds one scene element into a SceneSettings value and returns the updated copy, choosing the
 * branch by the element's lowercased name. Plain values come from the inner text and grouped ones
 * from attributes; a missing attribute keeps the current value, and a repeated one keeps its last
 * occurrence. Comma-separated numbers are split by Leading, which needs a minimum and drops
 * extras, or by Components, which needs a bounded count. Unknown element names throw, and that is
 * how SceneReader rejects stray children.
 */
using System.Xml;
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Levels;

/// <summary>
/// Applies one element of a scene file to the scene settings.
/// </summary>
internal static class SceneSettingsReader
{
    public static SceneSettings Apply(SceneSettings settings, XmlNode node, string path)
    {
        // Non-element nodes such as text have no attributes to read and get an empty array; their
        // name still reaches the switch, where it matches no case and throws.
        var attributes = node is XmlElement
            ? LegacyXml.AttributesOf(node).ToArray() : Array.Empty<XmlAttribute>();

        // Seeds the fold with the current value and replaces it with each matching attribute, so
        // the last match wins and no match leaves it unchanged. For example, multiplier="2"
        // multiplyer="3" gives 3.
        float Numbers(float current, params string[] names) =>
            attributes.Where(a => names.Any(n => LegacyXml.Is(a, n)))
                .Aggregate(current, (_, a) => LegacyXml.Float(a.Value));
        // Binds path so that the fold below can pass Cloud as a two-argument delegate.
        CloudSettings Cloud(CloudSettings clouds, XmlAttribute attribute) =>
            SceneSettingsReader.Cloud(clouds, attribute, path);

        // Fog starts from the existing fog or, when there is none, from zero start, end and
        // colour. So <Fog start="5"/> on its own yields end 0 and an all-zero colour.
        return node.Name.ToLowerInvariant() switch
        {
            "indoor" => settings with { Indoor = LegacyXml.Bool(node.InnerText) },
            "magnify" => settings with { Magnify = LegacyXml.Float(node.InnerText) },
            "killplaneposition" => settings with { KillPlanePosition = LegacyXml.Float(node.InnerText) },
            "reverb" => attributes.Aggregate(settings, (s, a) =>
                a.Name.ToLowerInvariant() switch
                {
                    "roomtype" => s with { RoomType = LegacyXml.Enum<RoomType>(a.Value) },
                    "mix" => s with { ReverbMix = LegacyXml.Float(a.Value) },
                    _ => s,
                }),
            "fog" => settings with
            {
                Fog = attributes.Aggregate(settings.Fog ?? new FogSettings(0, 0, Vector4.Zero),
                    (f, a) => a.Name.ToLowerInvariant() switch
                    {
                        "start" => f with { Start = LegacyXml.Float(a.Value) },
                        "end" => f with { End = LegacyXml.Float(a.Value) },
                        "color" => f with { Color = Color4(a.Value) },
                        _ => f,
                    }),
            },
            "filter" => settings with
            { Filter = new FilterSettings(
                Numbers(settings.Filter.Brightness, "brightness"),
                Numbers(settings.Filter.Contrast, "contrast"),
                Numbers(settings.Filter.Saturation, "saturation")) },
            "bloom" => settings with
            { Bloom = new BloomSettings(
                Numbers(settings.Bloom.Threshold, "threshold"),
                Numbers(settings.Bloom.Multiplier, "multiplier", "multiplyer"),
                Numbers(settings.Bloom.Blur, "blur")) },
            "rimlight" => settings with
            { RimLight = new RimLightSettings(
                Numbers(settings.RimLight.Glow, "glow"),
                Numbers(settings.RimLight.Power, "power"),
                Numbers(settings.RimLight.Bias, "bias")) },
            "skymap" => settings with { SkyMap = ReadSkyMap(node, attributes, path) },
            "clouds" => settings with
            { Clouds = attributes.Aggregate(settings.Clouds, Cloud) },
            _ => throw new InvalidDataException($"unknown scene element <{node.Name}>"),
        };
    }

    private static SkyMapSettings ReadSkyMap(XmlNode node, XmlAttribute[] attributes, string path)
    {
        // White by default. Only an attribute named exactly "color" counts, compared
        // case-sensitively, and the last one wins; numbers after the third are ignored.
        var color = Vector3.One;
        foreach (var a in attributes.Where(a => a.Name == "color"))
        {
            float[] c = Leading(a.Value, 3);
            color = new Vector3(c[0], c[1], c[2]);
        }

        return new SkyMapSettings(SceneReader.Resolve(path, node.InnerText), color);
    }

    /// <summary>
    /// Unknown attributes leave the clouds unchanged. Scale takes one or two numbers: "2" gives (2,
    /// 2), "2,3" gives (2, 3), and three throw. Movement needs exactly two.
    /// </summary>
    private static CloudSettings Cloud(CloudSettings clouds, XmlAttribute attribute, string path) =>
        attribute.Name.ToLowerInvariant() switch
        {
            "intensity" => clouds with { Intensity = LegacyXml.Float(attribute.Value) },
            "scale" => clouds with
            {
                Scale = Components(attribute.Value, 1, 2) is [var u]
                    ? new Vector2(u) : new Vector2(Components(attribute.Value, 1, 2)[0],
                                                   Components(attribute.Value, 1, 2)[1]),
            },
            "movement" => clouds with { Movement = Pair(Components(attribute.Value, 2, 2)) },
            "texture" => clouds with { Texture = SceneReader.Resolve(path, attribute.Value) },
            "worldrelative" => clouds with { WorldRelative = LegacyXml.Bool(attribute.Value) },
            _ => clouds,
        };

    /// <summary>
    /// Alpha is optional and defaults to 1, so "1,0.5,0" gives (1, 0.5, 0, 1), while "1,0,0,0.5,9"
    /// drops the fifth number.
    /// </summary>
    private static Vector4 Color4(string value)
    {
        float[] c = Leading(value, 3, optional: 1);
        return new Vector4(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1);
    }

    /// <summary>
    /// Fails below count parts but never above. Only the first count + optional parts are parsed,
    /// so extra text never reaches LegacyXml.Float.
    /// </summary>
    private static float[] Leading(string value, int count, int optional = 0)
    {
        string[] parts = value.Split(',');
        if (parts.Length < count)
            throw new InvalidDataException($"\"{value}\" needs at least {count} comma-separated numbers");

        return [.. parts.Take(count + optional).Select(LegacyXml.Float)];
    }

    /// <summary>
    /// Relies on at least two values, which Components(value, 2, 2) guarantees.
    /// </summary>
    private static Vector2 Pair(float[] xy) => new(xy[0], xy[1]);

    /// <summary>
    /// Unlike Leading, the count is bounded on both sides and every part is parsed.
    /// </summary>
    private static float[] Components(string value, int min, int max)
    {
        string[] parts = value.Split(',');
        if (parts.Length < min || parts.Length > max)
            throw new InvalidDataException($"\"{value}\" needs {min}..{max} comma-separated numbers");

        return [.. parts.Select(LegacyXml.Float)];
    }
}
