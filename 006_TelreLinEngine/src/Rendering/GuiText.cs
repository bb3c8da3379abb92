/*
 * Draws screen-space overlay quads through a single effect whose parameters are checked at
 * construction, with three paths: flat coloured quads, atlas sprites, and laid-out text glyphs.
 * Each path builds quad vertices in pixels, sets the effect's parameters with ToScreen(width,
 * height) as the pixel-to-clip mapping, then draws once per technique pass. The sprite and text
 * paths fill the same grow-only vertex and index arrays, so a draw's data lasts only until the
 * next such call, while DrawQuads builds its own array each time.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using TelreLin.Engine.Text;

namespace TelreLin.Engine.Rendering;

/// <summary>The overlay text path: text is drawn to the present target in a screen
/// space built here, so the camera transform never applies. Quads go through the
/// <c>GuiText</c> effect, one glyph per textured quad.</summary>
public sealed class GuiText
{
    /// <summary>
    /// Validated by Checked in the constructor; every draw path writes its parameters through a
    /// fresh FnaEffectParameters wrapper.
    /// </summary>
    private readonly GameEffect effect;
    /// <summary>
    /// Scratch vertices shared by DrawSprites and Draw, four per quad; they start empty, are
    /// replaced when too small and never shrink.
    /// </summary>
    private GuiTextVertex[] vertices;
    /// <summary>
    /// Six indices per quad, replaced together with the vertices so both arrays always hold room
    /// for the same quad count.
    /// </summary>
    private short[] indices;

    public GuiText(GameEffect effect)
    {
        this.effect = Checked(effect);
        this.vertices = [];
        this.indices = [];
    }

    private static GameEffect Checked(GameEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        // The names listed are exactly the parameters the draw methods set, so a mismatched effect
        // fails here rather than mid-draw.
        EffectChecks.Require(effect, "TransformToScreen", "Transform", "Color", "TextureEnabled", "VertexColorEnabled", "Texture", "TextureScale", "TextureOffset", "ScaleToHDR", "Saturation");
        return effect;
    }

    public GameEffect Effect => effect;

    /// <summary>Whether the GuiText shader's ScaleToHDR is on — default true.</summary>
    public bool ScaleToHdr { get; init; } = true;

    /// <summary>Draw coloured quads ((min,max) pairs) with NO texture (TextureEnabled
    /// false), each quad as two triangles of a triangle list.</summary>
    public void DrawQuads(GraphicsDevice device, IReadOnlyList<(Vector2 Min, Vector2 Max)> quads, Vector4 colour, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(quads);
        // Non-indexed, six vertices per quad: triangles (min, top-right, max) and (min, max,
        // bottom-left). For example (0,0)-(10,5) gives (0,0),(10,0),(10,5),(0,0),(10,5),(0,5). UVs
        // are zero because texturing is turned off below.
        GuiTextVertex[] vertices = quads
            .SelectMany(q => new[]
            {
                new GuiTextVertex(q.Min, Vector2.Zero, colour),
                new GuiTextVertex(new Vector2(q.Max.X, q.Min.Y), Vector2.Zero, colour),
                new GuiTextVertex(q.Max, Vector2.Zero, colour),
                new GuiTextVertex(q.Min, Vector2.Zero, colour),
                new GuiTextVertex(q.Max, Vector2.Zero, colour),
                new GuiTextVertex(new Vector2(q.Min.X, q.Max.Y), Vector2.Zero, colour),
            })
            .ToArray();
        // An empty quad list returns before any effect parameter is touched.
        if (vertices.Length == 0)
        {
            return;
        }

        var parameters = new FnaEffectParameters(this.effect.Effect);
        parameters.SetValue("TransformToScreen", ToScreen(width, height));
        parameters.SetValue("Transform", Matrix.Identity);
        parameters.SetValue("Color", Vector4.One);
        parameters.SetValue("TextureEnabled", false);
        parameters.SetValue("Saturation", 1f); // no desaturation
        parameters.SetValue("VertexColorEnabled", true);
        parameters.SetValue("ScaleToHDR", ScaleToHdr);
        foreach (EffectPass pass in this.effect.Effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            // Three vertices per triangle: two quads give 12 vertices and 4 triangles.
            device.DrawUserPrimitives(PrimitiveType.TriangleList, vertices, 0, vertices.Length / 3);
        }
    }

    /// <summary>Sprites: a (min, max, uv0, uv1) rect and the colour, sampling the
    /// atlas — the GuiText shader's textured+coloured path. All sprites in one
    /// call.</summary>
    public void DrawSprites(GraphicsDevice device, Texture2D atlas, IReadOnlyList<GuiSprite> sprites, int width, int height, float saturation = 1f)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(atlas);
        ArgumentNullException.ThrowIfNull(sprites);
        if (sprites.Count == 0)
        {
            return;
        }

        // Grows to exactly the needed size; a later smaller batch reuses the larger arrays and
        // draws only its leading part.
        if (this.vertices.Length < sprites.Count * 4)
        {
            this.vertices = new GuiTextVertex[sprites.Count * 4];
            this.indices = new short[sprites.Count * 6];
        }

        // Corners go top-left, top-right, bottom-right, bottom-left, each taking the matching UV
        // corner, and the indices form (q,q+1,q+2) and (q+2,q+3,q) along a shared diagonal. For
        // sprite 1 that means vertices 4 to 7 and indices 6 to 11 = 4,5,6,6,7,4.
        for (int i = 0; i < sprites.Count; i++)
        {
            (Vector2 min, Vector2 max, Vector2 uv0, Vector2 uv1, Vector4 colour) = sprites[i];
            this.vertices[i * 4] = new GuiTextVertex(min, uv0, colour);
            this.vertices[(i * 4) + 1] = new GuiTextVertex(new Vector2(max.X, min.Y), new Vector2(uv1.X, uv0.Y), colour);
            this.vertices[(i * 4) + 2] = new GuiTextVertex(max, uv1, colour);
            this.vertices[(i * 4) + 3] = new GuiTextVertex(new Vector2(min.X, max.Y), new Vector2(uv0.X, uv1.Y), colour);
            short q = (short)(i * 4);
            int e = i * 6;
            this.indices[e] = q;
            this.indices[e + 1] = (short)(q + 1);
            this.indices[e + 2] = (short)(q + 2);
            this.indices[e + 3] = (short)(q + 2);
            this.indices[e + 4] = (short)(q + 3);
            this.indices[e + 5] = q;
        }

        var parameters = new FnaEffectParameters(this.effect.Effect);
        parameters.SetValue("TransformToScreen", ToScreen(width, height));
        parameters.SetValue("Transform", Matrix.Identity);
        parameters.SetValue("Color", Vector4.One);
        parameters.SetValue("TextureEnabled", true);
        parameters.SetValue("VertexColorEnabled", true);
        parameters.SetValue("ScaleToHDR", ScaleToHdr);
        parameters.SetValue("TextureScale", Vector2.One);
        parameters.SetValue("TextureOffset", Vector2.Zero);
        parameters.SetValue("Texture", atlas);
        parameters.SetValue("Saturation", saturation);
        foreach (EffectPass pass in this.effect.Effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            // Only the first Count*4 vertices and Count*2 triangles are drawn, so leftovers from a
            // bigger earlier batch are ignored.
            device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, this.vertices, 0, sprites.Count * 4, this.indices, 0, sprites.Count * 2);
        }
    }

    /// <summary>Game pixels to the present target's clip space: x' = 2x/W − 1, y' = 1 −
    /// 2y/H, row-vector convention (pos × TransformToScreen).</summary>
    public static Matrix ToScreen(int width, int height)
        => Matrix.CreateScale(2f / width, -2f / height, 1f) * Matrix.CreateTranslation(-1.0f, 1.0f, 0.0f);

    /// <summary>Draw the first <paramref name="shown"/> layed glyphs with <paramref name="tint"/>
    /// multiplying over <paramref name="colour"/>, scaled about the origin and moved to
    /// <paramref name="at"/>.</summary>
    public void Draw(GraphicsDevice device, GuiFont font, string text, Vector4 colour, Vector2 at, float scale, int shown, int width, int height, TextAlignment alignment = TextAlignment.Left, Vector4? tint = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(font);

        // The whole string is laid out on every call, and only its first quads are drawn, so a
        // growing shown count reveals the text progressively.
        List<TextQuad> layed = TextLayout.Lay(font.Metrics, text, colour, alignment, font.Atlas.Width, font.Atlas.Height);
        // Shown is clamped to the laid glyphs: a negative value draws nothing and a value past the
        // end draws everything; the !(scale > 0) test below also rejects a NaN scale.
        int count = Math.Clamp(shown, 0, layed.Count);
        if (count == 0 || !(scale > 0f))
        {
            return;
        }

        if (this.vertices.Length < count * 4)
        {
            this.vertices = new GuiTextVertex[count * 4];
            this.indices = new short[count * 6];
        }

        // Same corner and index pattern as DrawSprites, with positions and UVs taken from the laid
        // quad's corners.
        for (int i = 0; i < count; i++)
        {
            TextQuad q = layed[i];
            this.vertices[i * 4] = new GuiTextVertex(q.TopLeft, q.UvTopLeft, q.Colour);
            this.vertices[(i * 4) + 1] = new GuiTextVertex(new Vector2(q.BottomRight.X, q.TopLeft.Y), new Vector2(q.UvBottomRight.X, q.UvTopLeft.Y), q.Colour);
            this.vertices[(i * 4) + 2] = new GuiTextVertex(q.BottomRight, q.UvBottomRight, q.Colour);
            this.vertices[(i * 4) + 3] = new GuiTextVertex(new Vector2(q.TopLeft.X, q.BottomRight.Y), new Vector2(q.UvTopLeft.X, q.UvBottomRight.Y), q.Colour);
            short q2 = (short)(i * 4);
            int e = i * 6;
            this.indices[e] = q2;
            this.indices[e + 1] = (short)(q2 + 1);
            this.indices[e + 2] = (short)(q2 + 2);
            this.indices[e + 3] = (short)(q2 + 2);
            this.indices[e + 4] = (short)(q2 + 3);
            this.indices[e + 5] = q2;
        }

        var parameters = new FnaEffectParameters(this.effect.Effect);
        parameters.SetValue("TransformToScreen", ToScreen(width, height));
        // Scale about the origin, then move: a glyph laid at (10,0) with scale 2 and at = (100,50)
        // lands on pixel (120,50) before ToScreen.
        parameters.SetValue("Transform", Matrix.CreateScale(scale, scale, 1f)
            * Matrix.CreateTranslation(at.X, at.Y, 0f));
        // Without a tint the effect colour is one, leaving the laid per-glyph colours as they are.
        parameters.SetValue("Color", tint ?? Vector4.One);
        parameters.SetValue("TextureEnabled", true);
        parameters.SetValue("VertexColorEnabled", true);
        parameters.SetValue("ScaleToHDR", ScaleToHdr);
        parameters.SetValue("TextureScale", Vector2.One);
        parameters.SetValue("TextureOffset", Vector2.Zero);
        parameters.SetValue("Texture", font.Atlas);
        parameters.SetValue("Saturation", 1f);
        foreach (EffectPass pass in this.effect.Effect.CurrentTechnique.Passes)
        {
            pass.Apply();
            device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, this.vertices, 0, count * 4, this.indices, 0, count * 2);
        }
    }
}
