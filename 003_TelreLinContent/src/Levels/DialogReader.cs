using System.Collections.Frozen;
using System.Globalization;
using System.Xml;
using TelreLin.Content.Magicka;

namespace TelreLin.Content.Levels;

/// <summary>
///   Reads dialog XML: the dialog files of levels and the shared fairy dialogs.
///   
///   The text of a line is a comma-separated list: its key, followed by its parameters.
/// </summary>
public static class DialogReader
{
    // messages with no width of their own
    private const int DefaultWidth = 600;

    /// <summary>
    ///   Reads the <c>Dialogs</c> element of a dialog file.
    /// </summary>
    /// <exception cref="InvalidDataException">
    ///   The document is not a valid dialog file, or two dialogs share a key.
    /// </exception>
    public static IReadOnlyList<DialogDefinition> Read(Stream stream)
    {
        XmlElement document = LegacyXml.Load(stream, "dialog file");

        XmlNode? dialogs = LegacyXml.Children(document, "Dialogs").FirstOrDefault();
        if (dialogs is null) {
            throw new InvalidDataException("no Dialogs element in the dialog file");
        }

        List<DialogDefinition> definitions = new();
        Dictionary<int, string?> all = new();

        foreach (XmlNode node in Children(dialogs, "Dialog")) {
            DialogDefinition definition = ReadDialog(node);
            // The map keeps the id per key only for the error message. Two different ids whose
            // hashes collide are rejected as well.
            if (!all.TryAdd(definition.Key, definition.Id))
                throw new InvalidDataException($"dialogs {Describe(all[definition.Key])} and {Describe(definition.Id)} share the key {definition.Key}");

            definitions.Add(definition);
        }

        return ReadOnly.List(definitions);
    }

    private static DialogDefinition ReadDialog(XmlNode node)
    {
        string? id = null;
        InteractType icon = InteractType.Talk;
        int repeatFrom = 0;

        foreach (XmlAttribute attribute in LegacyXml.AttributesOf(node)) {
            // Attribute names match in any letter case. Unknown names fail the whole file.
            switch (attribute.Name.ToLowerInvariant()) {
            case "id":
                id = attribute.Value.ToLowerInvariant();
                break;
            case "icontext":
                icon = LegacyXml.Enum<InteractType>(attribute.Value);
                break;
            case "repeatfrom":
                repeatFrom = LegacyXml.Int(attribute.Value);
                break;
            default:
                throw Unexpected(attribute, node);
            }
        }

        // The icon is read from the attributes first because every interact takes the dialog's
        // icon.
        DialogInteract[] interacts = Children(node, "Interact")
            .Select(i => ReadInteract(i, icon))
            .ToArray();

        // A dialog without an id gets the key 0, so a second dialog without an id is rejected as a
        // duplicate. The id is lowercased before hashing, so its letter case does not change the
        // key.
        return new DialogDefinition(id, id is null ? 0 : LegacyStringHash.Compute(id), icon, repeatFrom, interacts);
    }

    private static DialogInteract ReadInteract(XmlNode node, InteractType icon)
    {
        bool loc = false;
        bool focusOwner = true;
        int count = 1;

        foreach (XmlAttribute attribute in LegacyXml.AttributesOf(node)) {
            switch (attribute.Name.ToLowerInvariant()) {
            case "lock":
                loc = LegacyXml.Bool(attribute.Value);
                break;
            case "focusowner":
                focusOwner = LegacyXml.Bool(attribute.Value);
                break;
            case "count":
                count = LegacyXml.Int(attribute.Value);
                break;
            default:
                throw Unexpected(attribute, node);
            }
        }

        DialogMessage[] messages = Children(node, "message")
            .Select(ReadMessage)
            .ToArray();

        return new DialogInteract(loc, focusOwner, count, icon, messages);
    }

    private static DialogMessage ReadMessage(XmlNode node)
    {
        string? character = null;
        MessageType type = MessageType.Say;
        bool facing = true;
        bool forceOnScreen = true;
        int width = DefaultWidth;

        foreach (XmlAttribute attribute in LegacyXml.AttributesOf(node)) {
            switch (attribute.Name.ToLowerInvariant()) {
            case "character":
                character = attribute.Value.ToLowerInvariant();
                break;
            case "type":
                type = LegacyXml.Enum<MessageType>(attribute.Value);
                break;
            case "forceonscreen":
                _ = bool.TryParse(attribute.Value, out forceOnScreen);
                break;
            case "facing":
                _ = bool.TryParse(attribute.Value, out facing);
                break;
            case "width":
                // A width that is not an invariant-culture integer keeps the default instead of
                // failing the file.
                width = int.TryParse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int planned) ? planned : width;
                break;
            default:
                throw Unexpected(attribute, node);
            }
        }

        DialogLine[] lines = node.ChildNodes.Cast<XmlNode>().Where(n => n is not XmlComment).Select(ReadLine).ToArray();

        return new DialogMessage(character, type, facing, forceOnScreen, width, lines);
    }

    private static DialogLine ReadLine(XmlNode node)
    {
        float ttl = -1;
        Animation animation = Animation.talk_casual0;
        SoundBanks bank = SoundBanks.Characters;
        string? sound = null;

        // Unlike the other elements, a line ignores attributes it does not know instead of
        // rejecting them.
        foreach (XmlAttribute attribute in LegacyXml.AttributesOf(node)) {
            switch (attribute.Name.ToLowerInvariant()) {
            case "ttl":
                ttl = LegacyXml.Float(attribute.Value);
                break;
            case "anim":
                animation = LegacyXml.Enum<Animation>(attribute.Value);
                break;
            case "sound":
                // A cue without a bank keeps the current bank: "music/theme" reads the bank from
                // "music" with the cue "theme", while "theme" alone stays in Characters. Three or
                // more parts are rejected.
                string[] cue = attribute.Value.ToLowerInvariant().Split('/');
                (bank, sound) = cue.Length switch {
                    1 => (bank, cue[0]),
                    2 => (LegacyXml.Enum<SoundBanks>(cue[0]), cue[1]),
                    _ => throw new InvalidDataException($"invalid sound \"{attribute.Value}\": expected [bank/]cue")
                };
                break;
            }
        }

        string[] keys = node.InnerText.ToLowerInvariant().Split(',');

        // The text always yields at least one element, so keys[0] exists. "greet,3,x" gives the
        // key "greet" and the parameters ["3", "x"]; with no comma the parameter list is empty.
        return new DialogLine(keys[0], keys[1..], bank, sound, animation, ttl);
    }

    /// <summary>
    /// This is lazy, so a stray node throws only when the result is enumerated. Comments are
    /// skipped, but any other non-element node, such as text, is rejected.
    /// </summary>
    private static IEnumerable<XmlNode> Children(XmlNode parent, string name) =>
        parent.ChildNodes.Cast<XmlNode>().Where(n => n is not XmlComment).Select(n => {
            if (n is not XmlElement || !LegacyXml.Is(n, name))
                throw new InvalidDataException($"{n.NodeType} \"{n.Name}\" where a <{name}> is expected");

            return n;
        });

    internal static string Describe(string? id) => id is null ? "(no id)" : '"' + id + '"';

    private static InvalidDataException Unexpected(XmlAttribute attribute, XmlNode node) =>
        new($"unexpected attribute \"{attribute.Name}\" on <{node.Name}>");
}

/// <summary>
///   One message of an interact: what a character says, as a list of lines.
/// </summary>
public sealed record DialogMessage(string? Character, MessageType Type, bool Facing, bool ForceOnScreen, int Width,
    IReadOnlyList<DialogLine> Lines)
{
    /// <summary>
    /// The initializer wraps the constructor argument. The init accessor wraps again, so a `with`
    /// expression that replaces the list goes through ReadOnly.List too.
    /// </summary>
    private readonly IReadOnlyList<DialogLine> lines = ReadOnly.List(Lines);

    public IReadOnlyList<DialogLine> Lines { get => lines; init => lines = ReadOnly.List(value); }
}

/// <summary>
///   One interact of a dialog.
/// </summary>
public sealed record DialogInteract(bool Lock, bool FocusOwner, int Count, InteractType IconText, IReadOnlyList<DialogMessage> Messages)
{
    private readonly IReadOnlyList<DialogMessage> messages = ReadOnly.List(Messages);

    public IReadOnlyList<DialogMessage> Messages { get => messages; init => messages = ReadOnly.List(value); }
}

/// <summary>
///   A dialog and its interacts.
/// </summary>
public sealed record DialogDefinition(string? Id, int Key, InteractType IconText, int RepeatFrom, IReadOnlyList<DialogInteract> Interacts)
{
    private readonly IReadOnlyList<DialogInteract> interacts = ReadOnly.List(Interacts);

    public IReadOnlyList<DialogInteract> Interacts { get => interacts; init => interacts = ReadOnly.List(value); }
}

/// <summary>
///   The dialogs of a level, and the dialogs every level can use.
///   
///   A dialog key defined both by the level and by the fairy dialogs is an error.
/// </summary>
public sealed class DialogCollection
{
    /// <summary>
    ///   The dialogs any level can use.
    /// </summary>
    public const string FairyDialogs = "Levels/Dialog_Fairy.xml";

    private readonly System.Collections.Frozen.FrozenDictionary<int, DialogDefinition> dialogs;

    private DialogCollection(System.Collections.Frozen.FrozenDictionary<int, DialogDefinition> dialogs) =>
        this.dialogs = dialogs;

    /// <summary>
    ///   The number of dialogs.
    /// </summary>
    public int Count => dialogs.Count;

    /// <summary>
    ///   Loads the dialogs of a level and the fairy dialogs.
    /// </summary>
    /// <param name="levelDialogs">
    ///   The dialog file the level names, or <c>null</c> if it has none.
    /// </param>
    /// <exception cref="InvalidDataException">
    ///   A dialog file is malformed or a dialog key is defined twice.
    /// </exception>
    public static DialogCollection Load(ContentFileSystem files, string? levelDialogs)
    {
        ArgumentNullException.ThrowIfNull(files);

        Dictionary<int, DialogDefinition> all = new();

        // The level file is read before the fairy file, so a key in both is reported against the
        // fairy path. Duplicates inside one file are already rejected by DialogReader.Read.
        foreach (string path in levelDialogs is null ? new[] { FairyDialogs } : new[] { levelDialogs, FairyDialogs }) {
            foreach (DialogDefinition dialog in Read(files, path)) {
                if (!all.TryAdd(dialog.Key, dialog))
                    throw new InvalidDataException(path + ": dialog " + DialogReader.Describe(dialog.Id) + " is already defined");
            }
        }

        // The dictionary is frozen only after every add, because the collection is only looked up
        // from then on.
        return new DialogCollection(all.ToFrozenDictionary());
    }

    /// <summary>
    ///   Wraps dialogs that were already read.
    /// </summary>
    /// <exception cref="InvalidDataException">
    ///   Two dialogs share a key.
    /// </exception>
    public static DialogCollection Of(IEnumerable<DialogDefinition> dialogs)
    {
        ArgumentNullException.ThrowIfNull(dialogs);

        Dictionary<int, DialogDefinition> all = new();

        foreach (DialogDefinition dialog in dialogs) {
            if (!all.TryAdd(dialog.Key, dialog))
                throw new InvalidDataException("dialog " + DialogReader.Describe(dialog.Id) + " is already defined");
        }

        return new DialogCollection(all.ToFrozenDictionary());
    }

    /// <summary>
    ///   The dialog with a key.
    /// </summary>
    /// <exception cref="KeyNotFoundException">
    ///   No dialog has the key.
    /// </exception>
    public DialogDefinition Get(int key) =>
        dialogs.TryGetValue(key, out DialogDefinition? dialog) ? dialog : throw new KeyNotFoundException($"no dialog with key {key}");

    /// <summary>
    ///   The dialog with a key.
    /// </summary>
    public bool TryGet(int key, out DialogDefinition? dialog) => dialogs.TryGetValue(key, out dialog);

    /// <summary>
    ///   The dialog with an id, indifferent to letter case.
    /// </summary>
    public bool TryGet(string id, out DialogDefinition? dialog)
    {
        ArgumentNullException.ThrowIfNull(id);
        // The id is turned into a key here and looked up like any other key.
        return TryGet(LegacyStringHash.Lower(id), out dialog);
    }

    private static IReadOnlyList<DialogDefinition> Read(ContentFileSystem files, string path)
    {
        // The whole file is read into memory before parsing.
        try {
            using MemoryStream document = new(files.ReadAllBytes(path));
            return DialogReader.Read(document);
        }
        catch (InvalidDataException invalid) {
            throw new InvalidDataException(path + ": " + invalid.Message, invalid);
        }
    }
}
