using System.Globalization;
using System.Xml;

namespace TelreLin.Content;

/// <summary>
/// Reads the game's loose XML files (levels, scenes, dialogs, string tables, effects) the way the
/// original accepted them: element and attribute names in any letter case, values in the
/// invariant culture, and a document that may hold more than one top-level element.
/// </summary>
public static class LegacyXml
{
    /// <summary>
    /// Parses <paramref name="stream"/> into an element that holds the file's top-level nodes as
    /// its children, so a reader looks for its root element among them the same way it looks
    /// for any other child.
    /// </summary>
    /// <param name="what">What the file is, for the error message.</param>
    /// <exception cref="InvalidDataException">The file is not well-formed XML.</exception>
    public static XmlElement Load(Stream stream, string what)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var document = new XmlDocument();
        XmlElement top = document.CreateElement("document");
        // Fragment conformance accepts several top-level elements; whitespace between elements is
        // dropped so that children are the elements and text the file wrote. Comments are kept,
        // since the readers skip them themselves.
        var settings = new XmlReaderSettings
        {
            ConformanceLevel = ConformanceLevel.Fragment,
            IgnoreWhitespace = true,
            DtdProcessing = DtdProcessing.Ignore,
        };
        try
        {
            using XmlReader reader = XmlReader.Create(stream, settings);
            reader.Read();
            while (!reader.EOF)
            {
                XmlNode? node = document.ReadNode(reader);
                if (node is null)
                    break;
                // The declaration and a document type belong to no element.
                if (node is not (XmlDeclaration or XmlDocumentType))
                    top.AppendChild(node);
            }
        }
        catch (XmlException e)
        {
            throw new InvalidDataException($"the {what} is not valid XML: {e.Message}", e);
        }
        return top;
    }

    /// <summary>Whether a node's name is <paramref name="name"/>, in any letter case.</summary>
    public static bool Is(XmlNode node, string name) =>
        string.Equals(node.Name, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>The child elements of <paramref name="parent"/> named <paramref name="name"/>, in any letter case, in document order.</summary>
    public static IEnumerable<XmlNode> Children(XmlNode parent, string name) =>
        parent.ChildNodes.Cast<XmlNode>().Where(n => n is XmlElement && Is(n, name));

    /// <summary>The attributes of <paramref name="node"/>, none for a node that cannot have any.</summary>
    public static IEnumerable<XmlAttribute> AttributesOf(XmlNode node) =>
        node.Attributes?.Cast<XmlAttribute>() ?? [];

    /// <summary>The values of the attributes of <paramref name="node"/> named <paramref name="name"/>, in any letter case.</summary>
    public static IEnumerable<string> Attributes(XmlNode node, string name) =>
        AttributesOf(node).Where(a => Is(a, name)).Select(a => a.Value);

    /// <summary>"true" or "false", in any letter case.</summary>
    /// <exception cref="InvalidDataException">The text is neither.</exception>
    public static bool Bool(string text) =>
        bool.TryParse(text, out bool value) ? value : throw Invalid(text, "a boolean");

    /// <summary>A number in the invariant culture.</summary>
    /// <exception cref="InvalidDataException">The text is not a number.</exception>
    public static float Float(string text) =>
        float.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float value)
            ? value : throw Invalid(text, "a number");

    /// <summary>A whole number in the invariant culture.</summary>
    /// <exception cref="InvalidDataException">The text is not a whole number that fits.</exception>
    public static int Int(string text) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value : throw Invalid(text, "a whole number");

    /// <summary>A whole number from 0 to 255 in the invariant culture.</summary>
    /// <exception cref="InvalidDataException">The text is not a whole number in that range.</exception>
    public static byte Byte(string text) =>
        byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte value)
            ? value : throw Invalid(text, "a byte");

    /// <summary>A value of <typeparamref name="T"/> by name, in any letter case.</summary>
    /// <exception cref="InvalidDataException">The text names no value of the type.</exception>
    public static T Enum<T>(string text) where T : struct, System.Enum =>
        System.Enum.TryParse(text, ignoreCase: true, out T value) ? value : throw Invalid(text, "a " + typeof(T).Name);

    private static InvalidDataException Invalid(string text, string expected) => new($"\"{text}\" is not {expected}");
}
