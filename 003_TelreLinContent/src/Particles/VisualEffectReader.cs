/*
 * Turns an effect XML stream into a VisualEffectContent. Read walks each Effect root in two
 * passes. First it reads the root's attributes for type, duration, key-frame rate and version.
 * Then it visits the root's children in order: emitter elements go to EmitterReader with the rate
 * and version read so far, and Light blocks fold into one light through ReadLight and Apply. That
 * light starts from EffectLightContent.Off and carries over across all blocks.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Particles;

/// <summary>Reads a <c>.effect</c> file — an <c>&lt;Effect&gt;</c> document of particle emitters plus
/// an optional <c>&lt;Light&gt;</c> block — into <see cref="VisualEffectContent"/>.</summary>
public static class VisualEffectReader
{
  /// <summary>
  /// Used when a root has no keyFramesPerSecond attribute, and handed to every emitter read under
  /// that root.
  /// </summary>
  private const int DefaultKeyFramesPerSecond = 10;
  private const int DefaultVersion = 1;

  /// <summary>
  /// Reads a <c>visual effect</c> document from <paramref name="stream"/>: the envelope
  /// attributes, the <c>ContinuousEmitter</c> and <c>PulseEmitter</c> children, and
  /// the <c>Light</c> block.
  /// </summary>
  public static VisualEffectContent Read(Stream stream)
  {
    var doc = LegacyXml.Load(stream, "visual effect");

    // These defaults stand unless an attribute overrides them; if there are several Effect roots,
    // a later root's attributes replace earlier values.
    var type = VisualEffectType.Single;
    var duration = 0f;
    var keyFramesPerSecond = DefaultKeyFramesPerSecond;
    var version = DefaultVersion;

    var emitters = new List<EmitterContent>();
    EffectLightContent? light = null;

    foreach (System.Xml.XmlNode root in LegacyXml.Children(doc, "Effect"))
    {
      foreach (System.Xml.XmlAttribute attribute in LegacyXml.AttributesOf(root))
      {
        if (LegacyXml.Is(attribute, "type"))
        {
          type = LegacyXml.Enum<VisualEffectType>(attribute.Value);
        }
        else if (LegacyXml.Is(attribute, "duration"))
        {
          duration = LegacyXml.Float(attribute.Value);
        }
        else if (LegacyXml.Is(attribute, "keyFramesPerSecond"))
        {
          keyFramesPerSecond = LegacyXml.Int(attribute.Value);
        }
        else if (LegacyXml.Is(attribute, "version"))
        {
          version = LegacyXml.Int(attribute.Value);
        }
      }

      // Attributes are read before this loop, so every emitter under this root sees this root's
      // rate and version; emitters are added in file order.
      foreach (System.Xml.XmlNode child in root.ChildNodes)
      {
        if (child.Name == "ContinuousEmitter")
        {
          emitters.Add(EmitterReader.Read(child, EmitterKind.Continuous, keyFramesPerSecond, version));
        }
        else if (child.Name == "PulseEmitter")
        {
          emitters.Add(EmitterReader.Read(child, EmitterKind.Pulse, keyFramesPerSecond, version));
        }
        else if (LegacyXml.Is(child, "Light"))
        {
          // The light built so far is passed in, so a second Light block overrides only the fields
          // it names and keeps the rest.
          light = ReadLight(child, light ?? EffectLightContent.Off);
        }
      }
    }

    // A file with no Light block gets Off, a light that contributes nothing.
    return new VisualEffectContent(type, duration, emitters, light ?? EffectLightContent.Off);
  }

  // Applies a `Light` block: each element's `Value` attribute overrides the
  // matching field, in order, so a repeated element's last value wins.
  private static EffectLightContent ReadLight(System.Xml.XmlNode node, EffectLightContent light)
  {
    foreach (System.Xml.XmlNode child in node.ChildNodes)
    {
      if (child is System.Xml.XmlComment)
      {
        continue;
      }

      foreach (string value in LegacyXml.Attributes(child, "Value"))
      {
        // Lowercasing lets element names match in any case, so PositionX and positionx both set
        // Offset.X; each Value attribute is applied in turn.
        light = Apply(light, child.Name.ToLowerInvariant(), value);
      }
    }

    return light;
  }

  private static EffectLightContent Apply(EffectLightContent light, string property, string value)
  {
    // Each case returns a copy with one field replaced; colour names map r, g, b to X, Y, Z, so
    // DiffuseG with Value 0.5 sets Diffuse.Y to 0.5. Unknown names fall to the last case and leave
    // the light unchanged.
    return property switch
    {
      "positionx" => light with { Offset = light.Offset with { X = LegacyXml.Float(value) } },
      "positiony" => light with { Offset = light.Offset with { Y = LegacyXml.Float(value) } },
      "positionz" => light with { Offset = light.Offset with { Z = LegacyXml.Float(value) } },

      "diffuser" => light with { Diffuse = light.Diffuse with { X = LegacyXml.Float(value) } },
      "diffuseg" => light with { Diffuse = light.Diffuse with { Y = LegacyXml.Float(value) } },
      "diffuseb" => light with { Diffuse = light.Diffuse with { Z = LegacyXml.Float(value) } },

      "ambientr" => light with { Ambient = light.Ambient with { X = LegacyXml.Float(value) } },
      "ambientg" => light with { Ambient = light.Ambient with { Y = LegacyXml.Float(value) } },
      "ambientb" => light with { Ambient = light.Ambient with { Z = LegacyXml.Float(value) } },

      "specular" => light with { Specular = LegacyXml.Float(value) },
      "radius" => light with { Radius = LegacyXml.Float(value) },

      "variationtype" => light with { VariationType = LegacyXml.Enum<LightVariationType>(value) },
      "variationspeed" => light with { VariationSpeed = LegacyXml.Float(value) },
      "variationamount" => light with { VariationAmount = LegacyXml.Float(value) },

      "spawntransitiontype" => light with
      {
        SpawnTransition = LegacyXml.Enum<LightTransitionType>(value),
      },
      "spawntransitiontime" => light with { SpawnTransitionTime = LegacyXml.Float(value) },
      "despawntransitiontype" => light with
      {
        DespawnTransition = LegacyXml.Enum<LightTransitionType>(value),
      },
      "despawntransitiontime" => light with { DespawnTransitionTime = LegacyXml.Float(value) },

      _ => light,
    };
  }
}
