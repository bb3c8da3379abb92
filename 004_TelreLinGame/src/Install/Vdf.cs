using System.Text;

namespace TelreLin.Game.Install;

/// <summary>
/// The Valve Data Format of Steam's .vdf files: just enough of it to read Steam's library folders,
/// which are quoted keys and quoted strings in nested braces.
/// </summary>
public static class Vdf
{
    /// <summary>Every quoted value that follows the quoted key, anywhere in the text.</summary>
    public static IEnumerable<string> Values(string text, string key)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The tokens are listed first so a key can look at the token after it.
        List<(string Text, bool Quoted)> tokens = [.. Tokens(text)];

        // A key and the string that follows it, at any depth.
        for (int i = 0; i + 1 < tokens.Count; i++)
        {
            (string Text, bool Quoted) token = tokens[i];

            // The value must be quoted too, so a key that opens a block yields nothing.
            if (token is { Quoted: true } && token.Text.Equals(key, StringComparison.OrdinalIgnoreCase) && tokens[i + 1] is { Quoted: true })
            {
                yield return tokens[i + 1].Text;
            }
        }
    }

    /// <summary>The text's braces and quoted strings, the quoted ones marked; comments and anything
    /// else skipped.</summary>
    private static IEnumerable<(string Text, bool Quoted)> Tokens(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            char current = text[i];

            // Anything else, such as spaces or unquoted words, is passed over.
            if (current is '{' or '}')
            {
                // A block boundary.
                yield return (current.ToString(), false);
            }
            else if (current is '"')
            {
                StringBuilder builder = new();

                // Up to the next quote: a backslash takes the character after it as it is.
                while (++i < text.Length && text[i] is not '"')
                {
                    // The file's D:\\Library reads as D:\Library. A backslash as the last
                    // character is kept as it is.
                    builder.Append(text[i] is '\\' && i + 1 < text.Length ? text[++i] : text[i]);
                }

                // An unclosed quote runs to the end of the text and still yields its string.
                yield return (builder.ToString(), true);
            }
            else if (current is '/' && i + 1 < text.Length && text[i + 1] is '/')
            {
                // A comment runs to the end of the line.
                while (i < text.Length && text[i] is not '\n')
                {
                    // This stops on the newline itself, and the outer loop's increment steps past
                    // it.
                    i++;
                }
            }
        }
    }
}
