using System.Text;
using Microsoft.Xna.Framework;
using TelreLin.Content.PolygonHead;
using TelreLin.Content.Xna;
using TelreLin.Engine.Text;
using Xunit;

namespace TelreLin.Tests.Engine;

/// <summary>Text as the GUI lays it: glyph quads per line, shifted by the line's alignment, and wrapping.</summary>
public class RenderTextLayoutTests
{
	/// <summary>A 16×8 atlas: 'a' 4 wide advancing 5, 'b' 4 wide with bearing 1 advancing 6, a space advancing 3.</summary>
	static BitmapFont Font() =>
		new(new BitmapFontContent(10, 8, new Rune('a'), default,
			[
				new GlyphContent(new Rune('a'), 0, 0, 4, 8, 5, 0, false),
				new GlyphContent(new Rune('b'), 4, 0, 4, 8, 6, 1, false),
				new GlyphContent(new Rune(' '), 8, 0, 0, 0, 3, 0, false),
			],
			[]), 0);

	[Fact]
	public void LinesShiftByTheirOwnWidthForEachAlignment()
	{
		var font = Font();

		var left = TextLayout.Lay(font, "ab\na", Vector4.One, TextAlignment.Left, 16, 8);
		Assert.Equal([new(0, 0), new(6, 0), new(0, 10)], left.Select(q => q.TopLeft));
		// 'b' samples its own cell of the atlas.
		Assert.Equal(new Vector2(0.25f, 0), left[1].UvTopLeft);
		Assert.Equal(new Vector2(0.5f, 1), left[1].UvBottomRight);

		// The first line is 11 wide (5 + 6), the second 5.
		var right = TextLayout.Lay(font, "ab\na", Vector4.One, TextAlignment.Right, 16, 8);
		Assert.Equal([new(-11, 0), new(-5, 0), new(-5, 10)], right.Select(q => q.TopLeft));

		// Centring floors the half width: -5.5 gives -6 and -2.5 gives -3.
		var centre = TextLayout.Lay(font, "ab\na", Vector4.One, TextAlignment.Center, 16, 8);
		Assert.Equal([new(-6, 0), new(0, 0), new(-3, 10)], centre.Select(q => q.TopLeft));
	}

	[Fact]
	public void ColourTagsTintTheGlyphsBetweenThem()
	{
		var laid = TextLayout.Lay(Font(), "a[c=1,0,0]b[/c]a[[", Vector4.One, TextAlignment.Left, 16, 8);

		// The tags take no room; "[[" lays out one bracket, drawn with the fallback glyph.
		Assert.Equal(4, laid.Count);
		Assert.Equal([Vector4.One, new(1, 0, 0, 1), Vector4.One, Vector4.One], laid.Select(q => q.Colour));
	}

	[Fact]
	public void WrapBreaksAtTheLastSpaceThatFitsAndWidensForALongWord()
	{
		var font = Font();

		// "aa aa" is 23 wide and fits 25; the third word goes to a new line.
		var wrapped = font.Wrap("aa aa aa", 25);
		Assert.Equal("aa aa\naa", wrapped);
		Assert.Equal((23, 20), font.Measure(wrapped));

		// A word wider than the width is never split: the width grows to it.
		Assert.Equal("aaaaaa", font.Wrap("aaaaaa", 20));
	}
}
