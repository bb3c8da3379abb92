using System.Globalization;

using TelreLin.Content.Levels;
using TelreLin.Content.Localization;

namespace TelreLin.Engine.Dialogs;

/// <summary>
/// Resolves a <see cref="DialogLine"/> to display text: the localised string with its
/// references expanded.
/// </summary>
/// <remarks>
/// The string carries references as <c>#N;</c>, an index into the line's own argument list,
/// or <c>#key;</c>, a string key. A resolved reference is replaced by its text wrapped in
/// <see cref="White"/> and <see cref="ColorEnd"/>; one that does not resolve is removed.
/// References are followed until the text contains none, bounded by
/// <see cref="MaxReferences"/> and the string's size so a definition that refers to itself
/// cannot loop forever.
/// </remarks>
public static class DialogText
{
    /// <summary>The <c>[c=R,G,B]</c> colour tag for white.</summary>
    public const string White = "[c=1,1,1]";

    /// <summary>The closing colour tag.</summary>
    public const string ColorEnd = "[/c]";

    /// <summary>The cap on reference follows for one dialog line.</summary>
    public const int MaxReferences = 1024;

    /// <summary>
    /// Resolves a dialog line: string lookup, argument substitution, colour markup.
    /// </summary>
    public static string Resolve(DialogLine line, StringTable strings)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(strings);

        var text = strings.Get(line.Key);
        // Resolution stops after 1024 passes, or once the text reaches 65536 characters. Any
        // references still present at that point stay in the text as they are, so a key that
        // refers to itself ends the loop instead of spinning.
        for (var pass = 0; pass < MaxReferences && text.Length < 65536; pass++)
        {
            // Only the first '#' is looked at on each pass. If no ';' follows it, resolution ends
            // and the rest of the text is left untouched.
            var reference = text.IndexOf('#');
            var end = reference < 0 ? -1 : text.IndexOf(';', reference);
            if (end < 0)
            {
                break;
            }

            var token = text[(reference + 1)..end];
            // Numbers 1..line.Arguments.Count index the line's arguments; anything else is a key.
            int? resolved;
            // A non-numeric token is looked up as the key "#token". A number outside
            // 1..Arguments.Count, including 0 or a signed value such as -1, resolves to nothing.
            if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
            {
                resolved = StringTable.Id("#" + token);
            }
            else if (index < 1 || index > line.Arguments.Count)
            {
                resolved = null;
            }
            else
            {
                // The argument is itself a string key. For example, "Hi #1;" with argument "k",
                // where "k" holds "Bob", becomes "Hi [c=1,1,1]Bob[/c]".
                resolved = StringTable.Id(line.Arguments[index - 1]); // #N;: the cue's own list
            }

            string insert;
            if (resolved is int value)
            {
                insert = White + strings.Get(value) + ColorEnd;
            }
            else
            {
                // An unresolved reference is removed together with its '#' and ';'.
                insert = "";
            }

            // The remainder starts after the semicolon, so a reference that resolves to text
            // carrying further references is followed on the next pass.
            text = text[..reference]
                + insert
                + text[(end + 1)..];
        }

        return text;
    }
}
