/*
 * Turns one emitter element of the effect file into an EmitterContent. Read walks the element's
 * children once: a child whose name matches a parameter becomes a curve or constant, and every
 * other child goes to ReadFlag, which collects flags and particle settings in a FlagState.
 * Afterwards Read upgrades version 1 layouts and converts the angle parameters from degrees to
 * radians. Nothing here is shared between calls, since each Read builds its own dictionary and
 * FlagState.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Particles;

/// <summary>
/// Reads one emitter description out of the effect file.
/// </summary>
internal static class EmitterReader
{
    /// <summary>
    /// The emitter types put the value of a parameter in an attribute rather
    /// than between element tags.
    /// </summary>
    private const string ValueAttribute = "value";

    /// <summary>
    /// The angles stored in degrees on disk and converted to radians on reading.
    /// </summary>
    private static readonly EmitterParameter[] Angles =
    [
        EmitterParameter.RotationY,
        EmitterParameter.HueMin, EmitterParameter.HueMax,
        EmitterParameter.RotationMin, EmitterParameter.RotationMax,
        EmitterParameter.RotationSpeedMin, EmitterParameter.RotationSpeedMax,
        EmitterParameter.SpreadConeAngle, EmitterParameter.SpreadArcHorizontalAngle,
        EmitterParameter.SpreadArcVerticalMin, EmitterParameter.SpreadArcVerticalMax
    ];

    /// <summary>
    /// The parameters a version 1 file gets set to a constant 1.
    /// </summary>
    private static readonly EmitterParameter[] Version1Ones =
    [
        EmitterParameter.ColorR, EmitterParameter.ColorG, EmitterParameter.ColorB,
        EmitterParameter.ValueMin, EmitterParameter.ValueMax,
        EmitterParameter.ValueDistribution,
        EmitterParameter.AlphaMin, EmitterParameter.AlphaMax,
        EmitterParameter.AlphaDistribution
    ];

    /// <summary>
    /// The parameters each emitter kind reads, by element name.
    /// </summary>
    private static readonly FrozenDictionary<string, EmitterParameter> ContinuousParameters =
        Enum.GetValues<EmitterParameter>()
            .Where(p => p != EmitterParameter.TriggerTime)
            .ToFrozenDictionary(p => p.ToString(), StringComparer.Ordinal);

    /// <summary>
    /// Names are matched with ordinal, case-sensitive comparison, so a child named in another case
    /// is not a parameter and falls through to ReadFlag.
    /// </summary>
    private static readonly FrozenDictionary<string, EmitterParameter> PulseParameters =
        Enum.GetValues<EmitterParameter>()
            .Where(p => p is not EmitterParameter.EmitterTime)
            .ToFrozenDictionary(p => p.ToString(), StringComparer.Ordinal);

    public static EmitterContent Read(XmlNode node, EmitterKind kind,
                                      int keyFramesPerSecond, int version)
    {
        // The pulse table lacks EmitterTime and the continuous table lacks TriggerTime, so each of
        // those is read only for its own kind.
        FrozenDictionary<string, EmitterParameter> parameters =
            kind == EmitterKind.Pulse ? PulseParameters : ContinuousParameters;

        Dictionary<EmitterParameter, ParameterCurve> values = [];
        FlagState flags = new();

        // If a parameter appears twice, the later child overwrites the earlier one.
        foreach (XmlNode child in node.ChildNodes)
        {
            if (parameters.TryGetValue(child.Name, out EmitterParameter parameter))
            {
                // Pulse emitters store every parameter as a constant.
                values[parameter] = kind == EmitterKind.Pulse
                    ? ReadConstant(child)
                    : ReadCurve(child, keyFramesPerSecond);
                continue;
            }

            // Unknown element names reach ReadFlag too, which ignores any name it does not match.
            ReadFlag(child, kind, version, flags);
        }

        if (version < 2)
        {
            // The moves must run before the loop below, because Version1Ones includes the alpha
            // parameters and sets them to 1. If a version 1 file has no AlphaMin, ColorAMin is
            // removed rather than kept.
            Move(values, EmitterParameter.AlphaMin, EmitterParameter.ColorAMin);
            Move(values, EmitterParameter.AlphaMax, EmitterParameter.ColorAMax);
            Move(values, EmitterParameter.AlphaDistribution, EmitterParameter.ColorADistribution);
            foreach (EmitterParameter one in Version1Ones)
                values[one] = ParameterCurve.Constant(1);
        }

        // This runs after the version 1 step, so a moved curve is never converted twice. None of
        // the angles is in Version1Ones or touched by the moves.
        foreach (EmitterParameter angle in Angles)
        {
            if (!values.TryGetValue(angle, out ParameterCurve? stored))
            {
                // A continuous emitter always stored these; a pulse emitter's
                // values defaulted to 0 and are skipped when not set there.
                if (kind != EmitterKind.Pulse)
                    throw new InvalidDataException(
                        $"continuous emitter without {angle}");
                continue;
            }

            // Only the values change; each key keeps its time. For example, a stored 180 becomes
            // about 3.14159.
            values[angle] = new ParameterCurve(
                stored.Keys.Select(k => k with { Value = MathHelper.ToRadians(k.Value) }).ToArray());
        }

        // A pulse emitter without NrOfParticles gets 0, and a continuous emitter always gets 0
        // because ReadFlag ignores that element for it.
        return new EmitterContent(kind, flags.Flags, flags.Particle, flags.NrOfParticles,
            values.ToFrozenDictionary());
    }

    /// <summary>
    /// A parameter either holds a curve (children, each with a `time` in key
    /// frame indices and a `value`) or a constant (its own `value`).
    /// </summary>
    private static ParameterCurve ReadCurve(XmlNode node, int keyFramesPerSecond)
    {
        // An element with no children at all is read as a constant from its own value attribute.
        if (!node.HasChildNodes)
            return ReadConstant(node);

        Keyframe[] keys = new Keyframe[node.ChildNodes.Count];
        for (int i = 0; i < keys.Length; i++)
        {
            // Any child that is not an element throws, including a text node such as the 5 in
            // <X>5</X>.
            XmlNode key = node.ChildNodes[i];

            // Every key the editor wrote is an element.
            if (key is not XmlElement)
                throw new InvalidDataException(
                    $"<{node.Name}> holds a {key.NodeType} node where a key is expected");

            // A key missing either attribute gets 0 for it. If an attribute repeats, the last one
            // wins.
            float time = 0;
            float value = 0;
            foreach (XmlAttribute attribute in LegacyXml.AttributesOf(key))
            {
                // The time attribute is an integer key frame index. For example, index 15 at 30
                // key frames per second gives 0.5 seconds.
                if (LegacyXml.Is(attribute, "time"))
                    time = LegacyXml.Int(attribute.Value) / (float)keyFramesPerSecond;
                else if (LegacyXml.Is(attribute, ValueAttribute))
                    value = LegacyXml.Float(attribute.Value);
            }

            // Keys are stored in document order, with no sorting here.
            keys[i] = new Keyframe(time, value);
        }

        return new ParameterCurve(keys);
    }

    private static ParameterCurve ReadConstant(XmlNode node)
    {
        // With no value attribute the constant is 0; with several, the last one read wins.
        float value = 0;
        foreach (string attribute in LegacyXml.Attributes(node, ValueAttribute))
            value = LegacyXml.Float(attribute);
        return ParameterCurve.Constant(value);
    }

    private static void ReadFlag(XmlNode node, EmitterKind kind, int version, FlagState state)
    {
        // The element name is tested once for each value attribute, so an element without one sets
        // nothing.
        foreach (string attribute in LegacyXml.Attributes(node, ValueAttribute))
        {
            string name = node.Name;

            // Flag names compare case-insensitively through Is, unlike parameter names. Any blend
            // mode other than Alpha clears AlphaBlended.
            if (Is(name, "BlendMode"))
                state.Set(EmitterFlags.AlphaBlended, attribute.Equals("Alpha", StringComparison.OrdinalIgnoreCase));
            else if (Is(name, "SpreadType"))
                state.Set(EmitterFlags.ConeSpread, attribute.Equals("Cone", StringComparison.OrdinalIgnoreCase));
            else if (Is(name, "RotationAligned"))
                state.Set(EmitterFlags.RotationAligned, LegacyXml.Bool(attribute));

            // Version 1 stored the inverse of the HSV flag.
            else if (Is(name, "ColorControlAlpha"))
                state.Set(EmitterFlags.Hsv, !LegacyXml.Bool(attribute));
            else if (Is(name, "HSV"))
                state.Set(EmitterFlags.Hsv, LegacyXml.Bool(attribute));
            else if (Is(name, "Colorize"))
                state.Set(EmitterFlags.Colorize, LegacyXml.Bool(attribute));

            // Only pulse emitters had the option in version 1.
            else if (Is(name, "RelativeVelocity"))
            {
                // In version 1 a continuous emitter's RelativeVelocity element is skipped, leaving
                // the flag as it was.
                if (kind == EmitterKind.Pulse || version >= 2)
                    state.Set(EmitterFlags.RelativeVelocity, LegacyXml.Bool(attribute));
            }
            else if (Is(name, "Particle"))
                state.Particle = LegacyXml.Byte(attribute);
            else if (Is(name, "NrOfParticles") && kind == EmitterKind.Pulse)
                state.NrOfParticles = LegacyXml.Int(attribute);

            else if (Is(name, "SpawnLights") && version >= 2)
                state.Set(EmitterFlags.SpawnLights, LegacyXml.Bool(attribute));
            else if (Is(name, "LightSizeRelative") && version >= 2)
                state.Set(EmitterFlags.LightSizeRelative, LegacyXml.Bool(attribute));
        }
    }

    /// <summary>
    /// Ordinal comparison ignoring case, so "hsv" and "HSV" both match.
    /// </summary>
    private static bool Is(string name, string expected) =>
        name.Equals(expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Version 1 stored color curves in the alpha parameters.
    /// </summary>
    private static void Move(Dictionary<EmitterParameter, ParameterCurve> parameters,
                             EmitterParameter from, EmitterParameter to)
    {
        // A missing source clears the target, so the target never keeps a curve the file did not
        // give for the source.
        if (parameters.TryGetValue(from, out var value))
            parameters[to] = value;
        else
            parameters.Remove(to);
    }

    /// <summary>
    /// Collects the non-curve settings while Read walks the children. The values read last win.
    /// </summary>
    private sealed class FlagState
    {
        public EmitterFlags Flags { get; private set; }
        public byte Particle { get; set; }
        public int NrOfParticles { get; set; }

        public void Set(EmitterFlags flag, bool on)
        {
            // Setting on ORs the bit in, and setting off masks it out. For example, Set(Hsv,
            // false) after Set(Hsv, true) leaves Hsv cleared, so a later ColorControlAlpha or HSV
            // element overrides an earlier one.
            Flags = on ? Flags | flag : Flags & ~flag;
        }
    }
}
