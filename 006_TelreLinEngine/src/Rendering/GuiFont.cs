using Microsoft.Xna.Framework.Graphics;
using TelreLin.Engine.Text;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// One bitmap font as the GUI draws it: its metrics, which measure, wrap and lay text out, and the
/// atlas texture its glyphs index. The font owns the atlas, so disposing the font releases it; the
/// passes swap fonts when the language changes.
/// </summary>
public sealed class GuiFont : IDisposable
{
    /// <summary>Pairs the metrics with the atlas made from the same font file.</summary>
    public GuiFont(BitmapFont metrics, Texture2D atlas)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentNullException.ThrowIfNull(atlas);
        Metrics = metrics;
        Atlas = atlas;
    }

    /// <summary>The glyph table, kerning and line height the text is laid out with.</summary>
    public BitmapFont Metrics { get; }

    /// <summary>The glyphs' texture; the laid-out UVs are fractions of its size.</summary>
    public Texture2D Atlas { get; }

    /// <summary>Releases the atlas texture.</summary>
    public void Dispose() => Atlas.Dispose();
}
