using System.Globalization;

namespace TelreLin.Engine.Text;

/// <summary>Reveal text at 40 glyphs a second, with the <c>[P=&lt;seconds&gt;]</c> pause
/// (a decimal dot) and an extra 0.25 s after punctuation followed by whitespace. The tags
/// reveal nothing — <c>[</c> escapes as <c>[[</c>.</summary>
public sealed class TypingText
{
    public const float Speed = 40;
    public const float PunctuationPause = 0.25f;

    private const string Punctuation = "!,.:;?…‼";

    private string text = "";
    private int index;
    private float next;

    public string Text => text;
    /// <summary>The glyphs revealed so far — what the renderer draws.</summary>
    public int Visible { get; private set; }
    /// <summary>Every glyph of the text.</summary>
    public int Glyphs { get; private set; }
    public bool IsFinished => Visible >= Glyphs;

    public void Set(string value)
    {
        text = value ?? throw new ArgumentNullException(nameof(value));
        int glyphs = Count(value);

        index = 0;
        // A zero wait lets the first Update reveal a glyph straight away.
        next = 0;
        Visible = 0;
        Glyphs = glyphs;
    }

    /// <summary>Reveal everything at once.</summary>
    public void Finish()
    {
        int glyphs = Glyphs;
        int length = text.Length;

        Visible = glyphs;
        // Moving the index to the end makes any later Update a no-op.
        index = length;
    }

    public void Update(float dt)
    {
        next -= dt;
        // A frame longer than one wait reveals several glyphs, because each wait is added to the
        // remaining debt rather than reset. Reveals stop at Glyphs, even if the text has
        // characters left.
        while (next < 0 && Visible < Glyphs && index < text.Length)
        {
            char character = text[index++];
            if (character == '[')
            {
                if (index < text.Length && text[index] == '[')
                {
                    index++;
                    // 25e-3 is 1/Speed, so 40 glyphs take one second.
                    Show(25e-3f);
                    continue;
                }

                int end = text.IndexOf(']', index);
                string tag = end >= 0 ? text[index..end] : text[index..];
                index = end < 0 ? text.Length : end + 1;

                // The pause accepts no sign, so it can only add time. Colour and other tags are
                // skipped without any wait.
                if (tag.Length > 2 && tag[0] is 'P' or 'p' && tag[1] == '='
                    && float.TryParse(tag[2..], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float pause))
                    next += pause;
                continue;
            }

            // Newlines are skipped without a wait, and Count leaves them out too, so the two stay
            // in step.
            if (character is '\n' or '\0') continue;

            // "Hi. There" waits 0.25 s after the dot; "3.5" and a full stop at the very end get
            // the normal wait.
            bool breaksLine = Punctuation.Contains(character) && index < text.Length && char.IsWhiteSpace(text[index]);
            Show(breaksLine ? PunctuationPause : 25e-3f);
        }
    }

    private void Show(float wait)
    {
        Visible++;
        next += wait;
    }

    /// <summary>The glyphs a line will reveal (tags aside).</summary>
    public static int Count(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        int count = 0;
        var inTag = false;
        foreach (char character in text)
        {
            if (character == '\0') break;
            if (inTag)
            {
                // Any '[' met inside a tag counts as one glyph and closes the tag, which matches
                // the "[[" escape in Update.
                if (character == '[')
                {
                    count++; // the "[[" escape still types its bracket
                    inTag = false;
                }
                else if (character == ']')
                {
                    inTag = false;
                }
                continue;
            }
            if (character == '[')
            {
                inTag = true;
                continue;
            }
            if (character != '\n') count++;
        }
        return count;
    }
}
