using System.Globalization;
using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Text;

/// <summary>Lays out a line with its <c>[...]</c> inline tags into glyph quads (UVs normalised
/// by the atlas size).</summary>
public static class TextLayout
{
    /// <summary>Lay <paramref name="text"/> out in <paramref name="font"/>. Every line is built
    /// in layout space with its own width, so the alignment shift is one vector added per line.</summary>
    public static List<TextQuad> Lay(BitmapFont font, string text, Vector4 colour, TextAlignment alignment, int atlasWidth, int atlasHeight)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(text);

        var quads = new List<TextQuad>(text.Length);
        Vector4 current = colour;
        int x = 0, y = 0, lineStart = 0;
        char previous = '\0';

        for (int q = 0; q < text.Length; q++)
        {
            char character = text[q];
            // A NUL ends the text early; the line it stops in is still aligned after the loop.
            if (character == '\0') break;

            if (character == '[')
            {
                // A doubled bracket skips its second '[' and falls through to the glyph path, so
                // one bracket is drawn with the current colour and kerning.
                if (q + 1 < text.Length && text[q + 1] == '[')
                {
                    q++; // [[ lays out as one [
                }
                else
                {
                    // A tag with no closing ']' takes up the rest of the text, so nothing after it
                    // is laid out.
                    int end = text.IndexOf(']', q + 1);
                    string tag = end >= 0 ? text[(q + 1)..end] : text[(q + 1)..];
                    // "/c" goes back to the caller's colour, not to the one before the last tag;
                    // an unknown or malformed tag leaves the colour as it is.
                    current = tag == "/c" ? colour : Colour(tag) ?? current;
                    q = end < 0 ? text.Length : end;
                    continue;
                }
            }

            if (character == '\n')
            {
                Align(quads, lineStart, x, alignment);
                y += font.LineHeight;
                lineStart = quads.Count;
                x = 0;
                // Clearing the previous glyph stops kerning from pairing the last glyph of one
                // line with the first glyph of the next.
                previous = '\0';
                continue;
            }

            var glyph = font[character];
            // The width passed to Align includes the last glyph's advance.
            x += font.Kern(previous, character) + font.Spacing;
            var origin = new Vector2(x + glyph.LeftSideBearing, y);
            quads.Add(new TextQuad(
                origin,
                origin + new Vector2(glyph.Width, glyph.Height),
                new Vector2(glyph.X, glyph.Y) / new Vector2(atlasWidth, atlasHeight),
                new Vector2(glyph.X + glyph.Width, glyph.Y + glyph.Height) / new Vector2(atlasWidth, atlasHeight),
                glyph.ForceWhite ? Vector4.One : current));
            x += glyph.Advance;
            previous = character;
        }
        Align(quads, lineStart, x, alignment);
        return quads;
    }

    /// <summary>Parse the inline-colour tags (<c>[c=r,g,b,a]</c> floats, alpha optional;
    /// <c>[/c]</c> resets); <paramref name="tag"/> is the text between the brackets.</summary>
    public static Vector4? Colour(string tag)
    {
        if (!tag.StartsWith("c=", StringComparison.Ordinal)) return null;

        string[] parts = tag[2..].Split(',');
        // The alpha default of 1 survives when only three parts are given, so "c=1,0,0" gives
        // (1,0,0,1).
        var each = new[] { 0f, 0f, 0f, 1f };
        if (parts.Length is < 3 or > 4) return null;
        for (int i = 0; i < parts.Length; i++)
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out each[i]))
                return null;
        return new Vector4(each[0], each[1], each[2], each[3]);
    }

    /// <summary>Shift one laid-out line by its width (centre rounds its half width down).</summary>
    private static void Align(List<TextQuad> quads, int start, int width, TextAlignment alignment)
    {
        float shift = alignment switch
        {
            TextAlignment.Center => MathF.Floor(-width * 0.5f),
            TextAlignment.Right => -width,
            _ => 0f,
        };
        // Left alignment, and a centred line of zero width, leave the quads untouched.
        if (shift == 0f) return;

        var by = new Vector2(shift, 0);
        for (int i = start; i < quads.Count; i++)
            quads[i] = quads[i] with { TopLeft = quads[i].TopLeft + by, BottomRight = quads[i].BottomRight + by };
    }
}
