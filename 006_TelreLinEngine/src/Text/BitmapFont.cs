using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TelreLin.Content.PolygonHead;

namespace TelreLin.Engine.Text;

/// <summary>
/// A single glyph: its place and size in the font texture, its advance and
/// its left side bearing.
/// </summary>
public readonly record struct Glyph(int X, int Y, int Width, int Height,
    int Advance, int LeftSideBearing, bool ForceWhite);

/// <summary>
/// A bitmap font built from <see cref="BitmapFontContent"/>: a glyph table,
/// kerning pairs and a common spacing added after every letter, used to
/// measure and wrap text.
/// </summary>
/// <remarks>
/// Only characters of the BMP are kept. A missing glyph is drawn with the
/// default character, or with the first glyph if that is missing too. A font
/// without glyphs is rejected.
/// </remarks>
public sealed class BitmapFont
{
    private readonly Dictionary<char, Glyph> glyphs = [];
    private readonly Dictionary<(char First, char Second), int> kerning = [];
    private readonly Glyph fallback;

    public BitmapFont(BitmapFontContent content, int spacing)
    {
        ArgumentNullException.ThrowIfNull(content);
        // This check also guarantees that content.Glyphs[0] below exists.
        if (content.Glyphs.Count == 0)
        {
            throw new InvalidDataException("a font without glyphs");
        }

        // A char holds only BMP code units. TryAdd keeps the first glyph listed for a character.
        foreach (var glyph in content.Glyphs.Where(g => g.Character.IsBmp))
        {
            glyphs.TryAdd((char)glyph.Character.Value,
                new Glyph(glyph.X, glyph.Y, glyph.Width, glyph.Height,
                    glyph.AdvanceWidth, glyph.LeftSideBearing, glyph.ForceWhite));
        }

        foreach (var pair in content.Kerning.Where(k => k.First.IsBmp && k.Second.IsBmp))
        {
            // For a repeated pair, the first amount listed wins.
            kerning.TryAdd(((char)(ushort)pair.First.Value, (char)pair.Second.Value), pair.Amount);
        }

        // This is the first entry of the content, whether or not its character was kept above.
        var first = content.Glyphs[0];
        fallback = content.DefaultCharacter.IsBmp &&
                   glyphs.TryGetValue((char)content.DefaultCharacter.Value, out var found) ? found
            : new Glyph(first.X, first.Y, first.Width, first.Height,
                first.AdvanceWidth, first.LeftSideBearing, first.ForceWhite);
        LineHeight = content.LineHeight;
        Spacing = spacing;
    }

    /// <summary>
    /// Height of a line and the spacing added after every letter.
    /// </summary>
    public int LineHeight { get; }
    public int Spacing { get; }

    /// <summary>
    /// The spacing between letters by font name: 1 for the listed fonts,
    /// 0 for all others.
    /// </summary>
    public static int SpacingOf(string font) => font.ToLowerInvariant() switch
    {
        "maiandra16" or "maiandra18" or "versustext"
            or "stonecross28" or "stonecross36" or "stonecross50"
            or "menudefault" or "pdxuifont" or "pdxuismallfont"
            or "pdxuiboldfont" => 1,
        _ => 0,
    };

    /// <summary>
    /// The glyph of a character (the fallback glyph if it is missing).
    /// </summary>
    public Glyph this[char c] => glyphs.TryGetValue(c, out var glyph) ? glyph : fallback;

    /// <summary>
    /// Kerning of a pair of letters (0, if the pair is not in the content).
    /// </summary>
    public int Kern(char previous, char c) => kerning.GetValueOrDefault((previous, c));

    /// <summary>
    /// The width of a letter after <paramref name="previous"/>, kerning and
    /// spacing included.
    /// </summary>
    private int Width(char previous, char c) => Kern(previous, c) + this[c].Advance + Spacing;

    /// <summary>
    /// The size of the text: the width of the widest line, without the
    /// trailing spacing when it is more than one, and the height of all
    /// lines. A part between <c>[</c> and <c>]</c> is a control sequence and
    /// takes no room; <c>[[</c> stands for a literal <c>[</c>. Text ends at a
    /// null character.
    /// </summary>
    public (int Width, int Height) Measure(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var height = LineHeight;
        var maximumWidth = 0;
        var width = 0;
        var rows = height;
        var previous = '\0';
        var inside = false;
        foreach (var c in text)
        {
            // A null character ends the text even inside a control sequence.
            if (c == '\0')
            {
                break;
            }

            if (inside)
            {
                // Any '[' inside a sequence counts as a literal and ends the sequence, so "[["
                // yields one '['. An unclosed '[' hides the rest of the text.
                if (c == '[')
                {
                    // An escaped bracket is a common letter.
                    width += Width(previous, '[');
                    inside = false;
                    previous = '[';
                }
                else if (c == ']')
                {
                    inside = false;
                }

                continue;
            }

            if (c == '\n')
            {
                maximumWidth = Math.Max(maximumWidth, width);
                // rows starts at one line height and grows by one line height per newline, so
                // three lines of height 20 give 60.
                rows += height;
                width = 0;
            }

            if (c == '[')
            {
                inside = true;
                continue;
            }

            width += Width(previous, c);
            previous = c;
        }

        maximumWidth = Math.Max(maximumWidth, width);
        // For example, with spacing 1 and two letters of advance 5 and 6 without kerning, the
        // width is 6 + 7 = 13 and 12 is returned.
        return (maximumWidth > 1 ? maximumWidth - Spacing : maximumWidth, rows);
    }

    /// <summary>
    /// Breaks the text into lines at spaces so that each line fits the
    /// width. If a single fragment is wider than that, the whole text is
    /// broken again with the width of that fragment.
    /// </summary>
    public string Wrap(string text, int width)
    {
        ArgumentNullException.ThrowIfNull(text);
        while (true)
        {
            // For example, at width 50 a word 70 wide makes WrapOnce return 70, and the next pass
            // wraps with 70.
            var (result, widest) = WrapOnce(text, width);
            if (widest <= width)
            {
                return result;
            }

            width = widest;
        }
    }

    /// <summary>
    /// One pass of <see cref="Wrap"/>; the returned width exceeds the given
    /// one if a fragment did not fit.
    /// </summary>
    private (string Text, int Width) WrapOnce(string text, int width)
    {
        var result = new StringBuilder(text.Length + 8);
        var offset = 0;
        while (offset < text.Length)
        {
            // This is the running width of the current line. segment is the index where the line
            // will be cut, and it stays at the end of the text until a break is found.
            var lineWidth = 0;
            var previous = '\0';
            var segment = text.Length;
            var fragmentWidth = 0;
            var inside = false;
            var i = offset;
            for (; i < text.Length; i++)
            {
                var c = text[i];
                if (inside)
                {
                    if (c == '[')
                    {
                        lineWidth += Width(previous, '[');
                        inside = false;
                        previous = '[';
                    }
                    else if (c == ']')
                    {
                        inside = false;
                    }
                }
                else
                {
                    // The first space is always a break, and later ones only while the line still
                    // fits, so the last fitting space wins.
                    if (c == ' ' && (lineWidth <= width || i < segment))
                    {
                        fragmentWidth = lineWidth;
                        segment = i;
                    }

                    if (c == '\0')
                    {
                        break;
                    }

                    // A newline always ends the line at itself.
                    if (c == '\n')
                    {
                        segment = i;
                        break;
                    }

                    if (c == '[')
                    {
                        inside = true;
                    }
                    else
                    {
                        lineWidth += Width(previous, c);
                        previous = c;
                    }
                }

                // Stop once the line is over width and a break has already been found.
                if (lineWidth > width && i >= segment)
                {
                    break;
                }
            }

            // The rest of the text fits on one line.
            if (i >= text.Length && lineWidth <= width)
            {
                fragmentWidth = lineWidth;
                segment = text.Length;
            }

            // Even the first fragment is too wide, so its width is reported and Wrap retries with
            // it.
            if (fragmentWidth > width)
            {
                return (string.Empty, fragmentWidth);
            }

            result.Append(text, offset, segment - offset);
            if (segment < text.Length)
            {
                result.Append('\n');
            }

            // This skips the space or newline that served as the break, and the inserted '\n'
            // takes its place.
            offset = segment + 1;
        }

        // Returning the given width tells Wrap that everything fit.
        return (result.ToString(), width);
    }
}
