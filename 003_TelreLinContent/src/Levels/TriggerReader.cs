/*
 * Converts trigger, interactable, condition and action XML into definitions whose script parts are
 * ScriptNode copies. Triggers and interactables reject unknown attributes and lowercase their id
 * or locator before hashing it into the key that SceneReader checks for duplicates. ReadActions,
 * which wave blocks also use, sorts actions into plain actions and random groups and marks those
 * found under <Looped>.
 */
using System.Globalization;
using System.Xml;
using TelreLin;

namespace TelreLin.Content.Levels;

/// <summary>
/// Reads a scene's triggers, interactables and action blocks.
/// </summary>
internal static class TriggerReader
{
    public static TriggerDefinition ReadTrigger(XmlNode node)
    {
        string? id = null;
        bool autorun = true;
        float repeat = -1;

        foreach (var attr in LegacyXml.AttributesOf(node))
        {
            switch (attr.Name.ToLowerInvariant())
            {
                // Ids are lowercased before hashing, so "Door" and "door" get the same key and
                // collide.
                case "id": id = attr.Value.ToLowerInvariant(); break;
                case "autorun": autorun = LegacyXml.Bool(attr.Value); break;
                case "repeat": repeat = ParseRepeat(attr.Value); break;

                default:
                    throw new InvalidDataException($"unexpected attribute \"{attr.Name}\" on a trigger");
            }
        }

        var conditions = new List<IReadOnlyList<ScriptNode>>();
        ActionBlock? then = null;

        // Each If adds its own condition list, and every one is kept. A repeated Then replaces the
        // earlier one, and any other child, comments included, is ignored.
        foreach (XmlNode child in node.ChildNodes)
        {
            if (LegacyXml.Is(child, "If"))
                conditions.Add(ReadConditions(child));
            else if (LegacyXml.Is(child, "Then"))
                then = ReadActions(child);
        }

        // Then is checked only after all children are read. For a trigger with no id, the message
        // shows an empty name.
        return new TriggerDefinition(id, Key(id), autorun, repeat, conditions,
            then ?? throw new InvalidDataException($"trigger \"{id}\" has no <then>"));
    }

    public static InteractableDefinition ReadInteractable(XmlNode node)
    {
        string? locator = null;
        InteractType type = InteractType.None;
        bool enabled = true;
        var animations = new List<IReadOnlyList<string>>();
        var physicsAnimations = new List<string>();

        foreach (var attr in LegacyXml.AttributesOf(node))
        {
            switch (attr.Name.ToLowerInvariant())
            {
                case "locator": locator = attr.Value.ToLowerInvariant(); break;
                case "type": type = LegacyXml.Enum<InteractType>(attr.Value); break;
                case "enabled": enabled = LegacyXml.Bool(attr.Value); break;
                // Each comma-separated entry is split on '/' into segments, so "Door/Open, Lid"
                // gives [door, open] and [lid]. A repeated attribute appends to the list.
                case "animhighlight":
                    animations.AddRange(List(attr.Value).Select(path => path.Split('/')));
                    break;
                case "physhighlight": physicsAnimations.AddRange(List(attr.Value)); break;

                default:
                    throw new InvalidDataException($"unexpected attribute \"{attr.Name}\" on <{node.Name}>");
            }
        }

        return new InteractableDefinition(locator, Key(locator), type, enabled,
            animations, physicsAnimations, ReadActions(node));
    }

    /// <summary>
    /// A number is taken as it is; a parseable "true" gives 0 and anything else -1.
    /// </summary>
    private static float ParseRepeat(string value)
    {
        // NumberStyles.Number allows signs, a decimal point and thousands separators but no
        // exponent, so "1,000" gives 1000 and "1e3" fails.
        if (float.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out float number)
            && !Overflowed(number, value))
            return number;

        // Only a true flag returns 0; "false" and any other text fall through to -1.
        if (bool.TryParse(value, out bool flag) && flag)
            return 0;

        return -1;
    }

    /// <summary>
    /// A number too large for a float parses as infinity; that counts as unparseable
    /// unless the text itself spells "Infinity".
    /// </summary>
    private static bool Overflowed(float result, string value) =>
        float.IsInfinity(result)
        && !value.Trim().TrimStart('+', '-').Equals("Infinity", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes spaces only, not other whitespace, and keeps empty entries, so "A, ,B" gives a, "",
    /// b.
    /// </summary>
    private static string[] List(string value) =>
        value.ToLowerInvariant().Replace(" ", "", StringComparison.Ordinal).Split(',');

    private static int Key(string? id) => id is null ? 0 : LegacyStringHash.Compute(id);

    /// <summary>
    /// Every non-comment child of an If is a condition and must be an element.
    /// </summary>
    private static IReadOnlyList<ScriptNode> ReadConditions(XmlNode node) =>
        [.. node.ChildNodes.Cast<XmlNode>()
            .Where(c => c is not XmlComment)
            .Select(c => Element(c, "condition"))];

    public static ActionBlock ReadActions(XmlNode node)
    {
        var regular = new List<ScriptAction>();
        var random = new List<RandomGroup>();

        foreach (XmlNode child in node.ChildNodes)
        {
            if (child is XmlComment)
                continue;

            // Only one level of Looped is unwrapped; a Looped inside a Looped is kept as a looped
            // action element named Looped.
            if (LegacyXml.Is(child, "Looped"))
            {
                foreach (XmlNode action in child.ChildNodes)
                    if (action is not XmlComment)
                        Add(action, true);
            }
            else
            {
                Add(child, false);
            }
        }

        // Plain actions and random groups go into separate lists, so their order relative to each
        // other is not kept.
        return new ActionBlock(regular, random);

        void Add(XmlNode action, bool looped)
        {
            if (LegacyXml.Is(action, "Random"))
                random.Add(new RandomGroup(
                    [.. action.ChildNodes.Cast<XmlNode>().Where(b => b is not XmlComment).Select(b => Element(b, "action"))], looped));
            else
                regular.Add(new ScriptAction(Element(action, "action"), looped));
        }
    }

    /// <summary>
    /// Text, CDATA and other non-element nodes throw, and the message names their node type.
    /// </summary>
    private static ScriptNode Element(XmlNode node, string what) =>
        node is XmlElement
            ? ScriptNode.From(node)
            : throw new InvalidDataException($"{node.NodeType} node where an {what} is expected");
}
