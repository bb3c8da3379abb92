/*
 * Holds the draw lists for a menu (sprites, text and masked paintings grouped into layers) plus
 * the camera, lighting and bone matrices for a 3D book. A MenuPicture owns a page layer and a
 * sheet layer, and OnSheet picks which one the PagePaintings, PageSprites and PageTexts lists
 * return, so callers set it before adding items. Clear resets both layers, the screen lists, the
 * cover and shot values, and the book's shown flag and sheet count. Static helpers map screen
 * pixels to a square page of PageSize units.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Engine.Text;
using TelreLin.Gameplay;
using System.Linq;

namespace TelreLin.Engine.Rendering;

public readonly record struct MenuSprite(MenuAtlas Atlas, Rectangle Source, Vector2 At, Vector2 Size, Vector4 Colour, float Saturation = 1f, bool Mirrored = false);

public readonly record struct MenuText(string Font, string Text, Vector2 At, TextAlignment Alignment, Vector4 Colour, float Scale = 1f, int Wrap = 0, bool Shadow = false, bool FromBottom = false);

public readonly record struct MenuPainting(MenuAtlas Mask, Rectangle Area, MenuSprite Picture, Vector4? Texels = null);

public sealed class MenuLayer
{
    public List<MenuPainting> Paintings { get; } = [];
    public List<MenuSprite> Sprites { get; } = [];
    public List<MenuText> Texts { get; } = [];
    public bool IsEmpty => Paintings.Count == 0 && Sprites.Count == 0 && Texts.Count == 0;
    public void Clear() { Paintings.Clear(); Sprites.Clear(); Texts.Clear(); }
}

public sealed class MenuPicture
{
    public const int PageSize = 1024;
    public BookPicture Book { get; } = new();

    public MenuLayer Page { get; } = new();
    public MenuLayer Sheet { get; } = new();
    public bool ShowsPage { get; set; }

    // Which layer the page lists below draw into: the sheet layer or the page layer.
    public bool OnSheet { get; set; }
    private MenuLayer Drawn => OnSheet ? Sheet : Page;
    public List<MenuPainting> PagePaintings => Drawn.Paintings;
    public List<MenuSprite> PageSprites => Drawn.Sprites;
    public List<MenuText> PageTexts => Drawn.Texts;
    public float Cover { get; set; }
    public float Shot { get; set; }
    public float ScreenScale { get; set; } = 1f;
    public static Point Scaled(Point screen, float scale)
    {
        // A scale that is not finite counts as 1; any other scale is clamped to 0.5–4. Each side
        // is floored and kept at least 1, so 1920x1080 at scale 2 gives 960x540, and at scale 10
        // gives 480x270.
        float s = float.IsFinite(scale) ? Math.Clamp(scale, 0.5f, 4f) : 1f;
        return new Point(Math.Max(1, (int)(screen.X / s)), Math.Max(1, (int)(screen.Y / s)));
    }
    public List<MenuSprite> ScreenSprites { get; } = [];
    public List<MenuText> ScreenTexts { get; } = [];
    public void Clear()
    {
        ShowsPage = false;
        Book.Shown = false;
        Book.SheetCount = 0;
        Page.Clear();
        Sheet.Clear();
        OnSheet = false;
        Shot = 0f;
        ScreenSprites.Clear();
        ScreenTexts.Clear();
        Cover = 0f;
    }
    // The square it is drawn into: centred on the screen and as big as fits.
    public static Rectangle PageOnScreen(int width, int height)
    {
        // The shorter side sets the square, so 1920x1080 gives a 1080 square at x 420, y 0.
        int size = Math.Min(width, height);
        return new Rectangle((width - size) / 2, (height - size) / 2, size, size);
    }

    // A point on the screen to the point on the page.
    public static Vector2? ToPage(Point screen, int width, int height)
    {
        var page = PageOnScreen(width, height);
        // Points outside the square give null. The width check guards the division when either
        // screen side is 0.
        if (!page.Contains(screen) || page.Width == 0) return null;
        // Scales the offset so the square spans PageSize units. For example, (960,540) on
        // 1920x1080 is offset (540,540), and 540*1024/1080 gives (512,512).
        return new Vector2(screen.X - page.X, screen.Y - page.Y) * PageSize / page.Width;
    }
}

public sealed class BookPicture
{
    public Matrix View { get; set; } = Matrix.Identity;
    public Matrix Projection { get; set; } = Matrix.Identity;
    public Vector3 Camera { get; set; }
    public bool Room { get; set; } = true;
    public Vector3 Light { get; set; }
    public Vector3 Ambient { get; set; }
    public Vector3 Diffuse { get; set; }
    public Vector3 Specular { get; set; }
    public bool Shown { get; set; }
    public const int BookBones = 6;
    public const int PageBones = 18;
    public Matrix[] Book { get; } = new Matrix[BookBones];
    public Matrix[] Left { get; } = new Matrix[PageBones];
    public Matrix[] Right { get; } = new Matrix[PageBones];
    public const int MaxSheets = 10;
    /// <summary>
    /// One bone array is allocated up front for each of the MaxSheets sheets. SheetCount says how
    /// many are in use, and MenuPicture.Clear sets it to 0 without clearing the matrices.
    /// </summary>
    public Matrix[][] Sheets { get; } = Enumerable.Range(0, MaxSheets).Select(_ => new Matrix[PageBones]).ToArray();
    public int SheetCount { get; set; }
}
