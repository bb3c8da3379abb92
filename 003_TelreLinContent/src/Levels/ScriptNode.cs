using System.Xml;

namespace TelreLin.Content.Levels;

/// <summary>An attribute of a script node, as spelled in the file.</summary>
public readonly record struct ScriptAttribute(string Name, string Value);

/// <summary>A node of a script XML (Ruleset, Trigger, Action, Condition...).</summary>
public sealed class ScriptNode
{
    private ScriptNode(
        XmlNodeType type,
        string name,
        IReadOnlyList<ScriptAttribute> attributes,
        IReadOnlyList<ScriptNode> children,
        string text)
    {
        Type = type;
        Name = name;
        Attributes = attributes;
        Children = children;
        Text = text;
    }

    /// <summary>The kind of XML node that was read.</summary>
    public XmlNodeType Type { get; }

    /// <summary>
    /// Name keeps the file's spelling; compare it with Is, which ignores case.
    /// </summary>
    public string Name { get; }
    public IReadOnlyList<ScriptAttribute> Attributes { get; }
    public IReadOnlyList<ScriptNode> Children { get; }
    public string Text { get; }

    /// <summary>First value of an attribute, case-insensitive - null when absent.</summary>
    public string? Attribute(string name) =>
        Attributes.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { Name: not null } a
            ? a.Value : null;

    public bool Is(string name) => Name.Equals(name, StringComparison.OrdinalIgnoreCase);

    /// <summary>Copies an XML node with its children. An element's text is its
    /// children's text joined, leaving out comments and processing instructions.</summary>
    internal static ScriptNode From(XmlNode node)
    {
        // Attributes is null for nodes other than elements, which then get an empty list. File
        // order is kept.
        var attributes = node.Attributes is { } a
            ? a.Cast<XmlAttribute>().Select(a => new ScriptAttribute(a.Name, a.Value)).ToArray()
            : Array.Empty<ScriptAttribute>();
        // The copy is recursive and keeps every child, comments and text included.
        var children = node.ChildNodes.Cast<XmlNode>().Select(From).ToArray();

        // Text includes nested text, because an element child's Text is already joined:
        // <a>x<!--c-->y<b>z</b></a> gives "xyz". A node without a value gives "".
        string text = node is XmlElement
            ? string.Concat(children.Where(c => c.Type is not (XmlNodeType.ProcessingInstruction or XmlNodeType.Comment))
                .Select(c => c.Text))
            : node.Value ?? "";

        // Read-only wrappers keep the arrays from being changed through the lists.
        return new ScriptNode(node.NodeType, node.Name,
            Array.AsReadOnly(attributes), Array.AsReadOnly(children), text);
    }
}
