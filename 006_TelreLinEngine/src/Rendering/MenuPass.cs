using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content;
using TelreLin.Content.PolygonHead;
using TelreLin.Content.Xna;
using TelreLin.Engine.Text;
using TelreLin.Engine.Threading;

namespace TelreLin.Engine.Rendering;

/// <summary>The surfaces and fonts the game's menus are drawn with.</summary>
public sealed class MenuPass : IDisposable
{
  /// <summary>The fonts every menu of the game uses</summary>
  public static readonly string[] FontNames =
    ["MenuTitle", "MenuOption", "MenuDefault", "Maiandra14", "Maiandra16", "Maiandra18", "Stonecross50", "LanguageFont"];

  /// <summary>The font read from the shared interface folder rather than the language's</summary>
  public const string LanguageFont = "LanguageFont";

  /// <summary>The width and height of the encoded surface</summary>
  public const int AtlasSize = 2048;

  /// <summary>The asset of the book's paper</summary>
  public const string Paper = "UI/ToM/tome_pages_0";

  /// <summary>The atlases a picture names, and the asset each is loaded from</summary>
  private static readonly (MenuAtlas Atlas, string Asset)[] Atlases =
  [
    (MenuAtlas.Pages, "UI/Menu/pages"),
    (MenuAtlas.Spritesheets, "UI/Spritesheets/pagesNew"),
    (MenuAtlas.Hud, "UI/HUD/hud"),
    (MenuAtlas.FadeBox, "UI/Menu/FadeBox"),
    (MenuAtlas.LoadingBackground, "UI/Loading/background"),
    (MenuAtlas.CampaignMap, "UI/Menu/CampaignMap"),
    (MenuAtlas.CampaignMask, "UI/Menu/MapMask"),
    (MenuAtlas.IntroMask, "UI/Cutscenes/intro_mask"),
    (MenuAtlas.IntroPicture1, "UI/Cutscenes/intro_s1"),
    (MenuAtlas.IntroPicture2, "UI/Cutscenes/intro_s2"),
    (MenuAtlas.IntroPicture3, "UI/Cutscenes/intro_s3"),
    (MenuAtlas.IntroPicture4, "UI/Cutscenes/intro_s4"),
    (MenuAtlas.IntroPicture5, "UI/Cutscenes/intro_s5"),
    (MenuAtlas.IntroPicture6, "UI/Cutscenes/intro_s6"),
  ];

  /// <summary>Writes the mask's alpha, and nothing else</summary>
  private static readonly BlendState MaskIn = new()
  {
    ColorWriteChannels = ColorWriteChannels.Alpha,
    ColorSourceBlend = Blend.One,
    ColorDestinationBlend = Blend.Zero,
    AlphaSourceBlend = Blend.One,
    AlphaDestinationBlend = Blend.Zero,
  };

  /// <summary>Draws a picture wherever the mask wrote it</summary>
  private static readonly BlendState ByMask = new()
  {
    ColorWriteChannels = ColorWriteChannels.Red | ColorWriteChannels.Green | ColorWriteChannels.Blue,
    ColorSourceBlend = Blend.DestinationAlpha,
    ColorDestinationBlend = Blend.InverseDestinationAlpha,
    AlphaSourceBlend = Blend.Zero,
    AlphaDestinationBlend = Blend.One,
  };

  /// <summary>Writes the paper's alpha, and nothing else</summary>
  private static readonly BlendState PaperAlpha = new()
  {
    ColorWriteChannels = ColorWriteChannels.Alpha,
    ColorSourceBlend = Blend.One,
    ColorDestinationBlend = Blend.Zero,
    AlphaSourceBlend = Blend.SourceAlpha,
    AlphaDestinationBlend = Blend.Zero,
  };

  /// <summary>Writes the paper's alpha over the atlas, replacing what was there</summary>
  private static readonly BlendState AtlasPaperAlpha = new()
  {
    ColorWriteChannels = ColorWriteChannels.Alpha,
    ColorSourceBlend = Blend.One,
    ColorDestinationBlend = Blend.Zero,
    AlphaSourceBlend = Blend.One,
    AlphaDestinationBlend = Blend.Zero,
  };

  /// <summary>The atlases that may be missing from the content</summary>
  private static readonly HashSet<MenuAtlas> Optional =
  [
    MenuAtlas.CampaignMap,
    MenuAtlas.CampaignMask,
    MenuAtlas.IntroMask,
    MenuAtlas.IntroPicture1,
    MenuAtlas.IntroPicture2,
    MenuAtlas.IntroPicture3,
    MenuAtlas.IntroPicture4,
    MenuAtlas.IntroPicture5,
    MenuAtlas.IntroPicture6,
  ];

  /// <summary>The whole paper, over the whole atlas</summary>
  private static readonly GuiSprite[] WholePaper =
    [new(Vector2.Zero, new Vector2(AtlasSize), Vector2.Zero, Vector2.One, Vector4.One)];

  /// <summary>The paper's upper right quarter, spanned over a page</summary>
  private static readonly GuiSprite PaperSprite = new(
    Vector2.Zero,
    new Vector2(1024f),
    new Vector2(0.5f, 0f),
    new Vector2(1f, 0.5f),
    Vector4.One);

  /// <summary>The paper's lower right quarter, spanned over a page</summary>
  private static readonly GuiSprite SheetPaperSprite = new(
    Vector2.Zero,
    new Vector2(1024f),
    new Vector2(0.5f, 0.5f),
    Vector2.One,
    Vector4.One);

  private static readonly GuiSprite[] PaperSprites = [PaperSprite];

  private static readonly GuiSprite[] SheetPaperSprites = [SheetPaperSprite];

  /// <summary>The page's viewport in the atlas: the upper right quarter</summary>
  private static readonly Viewport RightPage = new(1024, 0, 1024, 1024);

  /// <summary>The sheet's viewport in the atlas: the lower right quarter</summary>
  private static readonly Viewport SheetPage = new(
    1024,
    1024,
    1024,
    1024);

  private readonly GuiText text;
  private readonly GuiText encoded;
  private readonly Texture2D paper;
  private readonly Dictionary<MenuAtlas, Texture2D> atlases;
  private readonly RenderTarget2D page;
  private RenderTarget2D? atlas;
  /// <summary>
  /// Reused for every run, and cleared at the start of each.
  /// </summary>
  private readonly List<GuiSprite> batch = [];

  /// <summary>The width over the height of the part of a shot the screen shows</summary>
  public const float ShotShape = 1.25f;

  /// <summary>
  /// Built only by Load, through Build.
  /// </summary>
  private MenuPass(
    GuiText text,
    GuiText encoded,
    Texture2D paper,
    Dictionary<MenuAtlas, Texture2D> atlases,
    IReadOnlyDictionary<string, GuiFont> fonts,
    RenderTarget2D page)
  {
    this.text = text;
    this.encoded = encoded;
    this.paper = paper;
    this.atlases = atlases;
    Fonts = fonts;
    this.page = page;
  }

  /// <summary>The frozen world drawn behind a modal screen</summary>
  public Texture2D? Shot { get; set; }

  /// <summary>The centred part of a <paramref name="width" />x<paramref name="height" /> shot the screen shows</summary>
  public static Rectangle ShotCut(int width, int height)
  {
    // Sizes below one are raised to one, so a zero or negative size still gives a 1x1 cut instead
    // of an empty one.
    var w = Math.Max(width, 1);
    var h = Math.Max(height, 1);

    // A shot wider than 5:4 loses its sides, and a taller one loses its top and bottom. At
    // 1920x1080 this keeps 1350 wide from x 285. At 1000x1000 it keeps 800 high from y 100.
    if (w >= h * ShotShape)
    {
      var kept = (int)MathF.Round(h * ShotShape);
      return new Rectangle((w - kept) / 2, 0, kept, h);
    }

    var cut = (int)MathF.Round(w / ShotShape);
    return new Rectangle(0, (h - cut) / 2, w, cut);
  }

  /// <summary>The game's fonts, by the names a picture asks for</summary>
  public IReadOnlyDictionary<string, GuiFont> Fonts { get; }

  /// <summary>Loads the menus' pictures and fonts</summary>
  /// <param name="language">The folder of the language's own strings</param>
  public static async Task<MenuPass> Load(
    ShaderLibrary shaders,
    RenderQueue<GraphicsDevice> gpu,
    ContentLoader loader,
    string language)
  {
    ArgumentNullException.ThrowIfNull(shaders);
    ArgumentNullException.ThrowIfNull(gpu);
    ArgumentNullException.ThrowIfNull(loader);

    var files = loader.Files;
    var sheet = new Dictionary<MenuAtlas, Texture2DContent>();
    Texture2DContent Read(string asset) =>
      loader.LoadUncached(asset).Root as Texture2DContent ?? throw new InvalidDataException($"{asset} is not a picture");

    foreach (var (target, asset) in Atlases)
    {
      // Only an absent file is tolerated. An optional asset that exists but is not a picture still
      // throws.
      if (Optional.Contains(target) && !files.Exists(asset + ".xnb"))
      {
        continue;
      }

      sheet[target] = Read(asset);
    }

    var paper = Read(Paper);

    // The language's font, or the default language's where it has none
    (BitmapFontContent, Texture2DContent) Font(string name)
    {
      var file = $"Languages/{language}/Font/{name}";

      // LanguageFont always comes from the shared folder. Other fonts fall back to English where
      // the language has no file of that name.
      var asset = name is LanguageFont ? "UI/Font/LanguageFont"
        : loader.Files.Exists(file + ".xnb") ? file
        : $"Languages/eng/Font/{name}";

      var font = loader.LoadUncached(asset).Root as BitmapFontContent
        ?? throw new InvalidDataException($"{name} is not a bitmap font");

      // An inline atlas wins over an external one. The external one is resolved relative to the
      // font's own asset.
      var atlas = font.Texture.Inline ?? (font.Texture.External is { } external
        ? loader.LoadReference(asset, external).Root as Texture2DContent
        : null)
        ?? throw new InvalidDataException($"{name} has no atlas");

      return (font, atlas);
    }

    // Names are matched case-insensitively, both here and when a picture asks for a font.
    var fonts = FontNames.ToDictionary(n => n, Font, StringComparer.OrdinalIgnoreCase);

    // Files are read on the caller's thread, and only the GPU objects are made inside the queue's
    // run.
    var effect = await shaders.Load("GuiText").ConfigureAwait(false);
    return await gpu.Enqueue(device => Build(device, effect, paper, sheet, fonts)).ConfigureAwait(false);
  }

  private static MenuPass Build(
    GraphicsDevice device,
    GameEffect effect,
    Texture2DContent paper,
    Dictionary<MenuAtlas, Texture2DContent> pictures,
    Dictionary<string, (BitmapFontContent, Texture2DContent)> fonts)
  {
    // Everything made so far is collected, so a failure partway disposes it before rethrowing.
    var disposables = new List<IDisposable>();

    try
    {
      // The two writers differ only in ScaleToHdr. Screen drawing turns it off, and the encoded
      // surface keeps the default.
      var text = new GuiText(effect) { ScaleToHdr = false };
      var encoded = new GuiText(effect);

      var paints = GpuLevel.CreateTexture2D(device, paper);
      disposables.Add(paints);

      var textures = new Dictionary<MenuAtlas, Texture2D>();

      foreach (var (target, picture) in pictures)
      {
        disposables.Add(textures[target] = GpuLevel.CreateTexture2D(device, picture));
      }

      // The solid colour is a single white texel and comes from no file
      var solid = new Texture2D(device, 1, 1);
      solid.SetData([Color.White]);
      disposables.Add(textures[MenuAtlas.Solid] = solid);

      var faces = new Dictionary<string, GuiFont>(StringComparer.OrdinalIgnoreCase);

      foreach (var (name, (font, texture)) in fonts)
      {
        var face = new GuiFont(new BitmapFont(font, BitmapFont.SpacingOf(name)), GpuLevel.CreateTexture2D(device, texture));
        disposables.Add(face);
        faces[name] = face;
      }

      // 1024 square, matching the size the page's sprites and paintings are laid out in.
      var page = new RenderTarget2D(device, 1024, 1024, false, SurfaceFormat.Color, DepthFormat.None);
      disposables.Add(page);

      return new MenuPass(text, encoded, paints, textures, faces, page);
    }
    catch
    {
      disposables.ForEach(x => x.Dispose());
      throw;
    }
  }

  /// <summary>Draws a picture over the back buffer</summary>
  /// <param name="clear">Clears to black first; off where the backdrop already drew</param>
  public void Draw(GraphicsDevice device, MenuPicture picture, int width, int height, bool clear = true)
  {
    ArgumentNullException.ThrowIfNull(device);
    ArgumentNullException.ThrowIfNull(picture);

    States(device);

    // The page is painted into its own surface first, then drawn over the screen
    if (picture.ShowsPage)
    {
      device.SetRenderTarget(page);
      // Transparent, so the parts outside the paper show whatever lies beneath when the page is
      // drawn over the screen.
      device.Clear(Color.Transparent);
      text.DrawSprites(device, paper, PaperSprites, 1024, 1024);

      foreach (var painting in picture.Page.Paintings)
      {
        Paint(device, painting, text, PaperSprites, PaperAlpha, BlendState.NonPremultiplied);
      }

      // Sprites and texts come after the paintings so they sit over them.
      Draw(device, picture.Page.Sprites, picture.Page.Texts, 1024, 1024, text);

      device.SetRenderTarget(null);

      if (clear)
      {
        device.Clear(Color.Black);
      }

      // Where the page sits on the screen
      var area = MenuPicture.PageOnScreen(width, height);

      text.DrawSprites(
        device,
        page,
        [new GuiSprite(new Vector2(area.X, area.Y), new Vector2(area.Right, area.Bottom), Vector2.Zero, Vector2.One, Vector4.One)],
        width,
        height);
    }

    else if (clear)
    {
      device.Clear(Color.Black);
    }

    DrawScreen(device, picture, width, height);
  }

  // The menus' shared device states: straight alpha, no depth, no culling, clamped linear sampling
  private static void States(GraphicsDevice device)
  {
    device.BlendState = BlendState.NonPremultiplied;
    device.DepthStencilState = DepthStencilState.None;
    device.RasterizerState = RasterizerState.CullNone;
    device.SamplerStates[0] = SamplerState.LinearClamp;
  }

  /// <summary>Paints a picture's sprites over the encoded surface and returns it</summary>
  public Texture2D DrawAtlas(GraphicsDevice device, MenuPicture picture)
  {
    ArgumentNullException.ThrowIfNull(device);
    ArgumentNullException.ThrowIfNull(picture);

    States(device);

    // Mip-mapped, so a sprite lifted out of it at a smaller size stays clean
    atlas ??= new RenderTarget2D(device,
      AtlasSize, AtlasSize, true, SurfaceFormat.Color, DepthFormat.None);

    device.SetRenderTarget(atlas);

    // The paper replaces whatever the surface held
    device.BlendState = BlendState.Opaque;

    // Setting the render target resets the viewport to the whole surface, so the paper covers all
    // 2048 square before DrawLayer narrows it.
    encoded.DrawSprites(device, paper, WholePaper, AtlasSize, AtlasSize);

    DrawLayer(device, picture.Page, RightPage, PaperSprites);

    // With no sheets, the lower right quarter keeps the plain paper drawn by the opaque pass.
    if (picture.Book.SheetCount > 0)
    {
      DrawLayer(device, picture.Sheet, SheetPage, SheetPaperSprites);
    }

    device.SetRenderTarget(null);

    // Back to the menus' own blending
    device.BlendState = BlendState.NonPremultiplied;

    return atlas;
  }

  /// <summary>Paints one layer of a picture into its viewport of the atlas</summary>
  private void DrawLayer(GraphicsDevice device, MenuLayer layer, Viewport viewport, GuiSprite[] paperSheet)
  {
    device.Viewport = viewport;

    // Straight alpha over the paper, leaving the atlas's alpha alone
    device.BlendState = KeepPaper;

    foreach (var painting in layer.Paintings)
    {
      Paint(device, painting, encoded, paperSheet, AtlasPaperAlpha, KeepPaper);
    }

    Draw(device, layer.Sprites, layer.Texts, 1024, 1024, encoded);
  }

  /// <summary>Blends colour over the encoded surface and keeps its alpha</summary>
  private static readonly BlendState KeepPaper = new()
  {
    ColorSourceBlend = Blend.SourceAlpha,
    ColorDestinationBlend = Blend.InverseSourceAlpha,
    AlphaSourceBlend = Blend.Zero,
    AlphaDestinationBlend = Blend.One,
  };

  /// <summary>Draws the picture's own marks over a back buffer already holding the backdrop</summary>
  public void DrawScreen(GraphicsDevice device, MenuPicture picture, int width, int height)
  {
    ArgumentNullException.ThrowIfNull(device);
    ArgumentNullException.ThrowIfNull(picture);

    States(device);

    // The frozen world, under everything else
    if (picture.Shot > 0f && Shot is { } shot)
    {
      text.DrawSprites(
        device,
        shot,
        [new GuiSprite(Vector2.Zero, new Vector2(width, height), Vector2.Zero, Vector2.One,
          new Vector4(1f, 1f, 1f, Math.Clamp(picture.Shot, 0f, 1f)))],
        width,
        height);
    }

    // The screen's sprites and texts, at its scale
    var screen = MenuPicture.Scaled(new Point(width, height), picture.ScreenScale);

    Draw(
      device,
      picture.ScreenSprites,
      picture.ScreenTexts,
      screen.X,
      screen.Y,
      text);

    // The screen's dimming, over everything the frame holds
    if (picture.Cover > 0f)
    {
      // The solid atlas is always added by Build, so this lookup does not fail.
      text.DrawSprites(
        device,
        atlases[MenuAtlas.Solid],
        [new GuiSprite(Vector2.Zero, new Vector2(width, height), Vector2.Zero, Vector2.One,
          new Vector4(0f, 0f, 0f, Math.Clamp(picture.Cover, 0f, 1f)))],
        width,
        height);
    }
  }

  /// <summary>Draws one painting: the picture where the mask was painted</summary>
  private void Paint(
    GraphicsDevice device,
    MenuPainting painting,
    GuiText gui,
    GuiSprite[] paperSheet,
    BlendState paperAlpha,
    BlendState after)
  {
    // A painting whose mask or picture was not loaded, such as an optional atlas absent from the
    // content, is skipped without drawing.
    if (!atlases.TryGetValue(painting.Mask, out var mask)
      || !atlases.TryGetValue(painting.Picture.Atlas, out var artwork))
    {
      return;
    }

    const int Full = 1024;

    // The mask's coverage is the alpha the picture is drawn with
    var area = painting.Area;
    // The mask writes alpha only, replacing the target's alpha under its area. The next step draws
    // the picture's colour weighted by that alpha and leaves the alpha untouched.
    device.BlendState = MaskIn;

    gui.DrawSprites(
      device,
      mask,
      [new GuiSprite(
        new Vector2(area.X, area.Y),
        new Vector2(area.Right, area.Bottom),
        Vector2.Zero,
        Vector2.One,
        Vector4.One)],
      Full,
      Full);

    // The picture, where the mask's alpha lets it through
    device.BlendState = ByMask;

    var picture = painting.Picture;

    if (painting.Texels is { } texels)
    {
      // Texels are in pixels of the artwork. Texels (256, 0, 512, 512) on a 1024 wide picture
      // sample u from 0.25 to 0.75.
      gui.DrawSprites(
        device,
        artwork,
        [new GuiSprite(
          picture.At,
          picture.At + picture.Size,
          new Vector2(texels.X / artwork.Width, texels.Y / artwork.Height),
          new Vector2((texels.X + texels.Z) / artwork.Width, (texels.Y + texels.W) / artwork.Height),
          picture.Colour)],
        Full,
        Full);
    }

    // Otherwise by the sprite's own source rectangle
    else
    {
      Draw(device, [picture], [], Full, Full, gui);
    }

    // The paper's alpha over what the mask left
    device.BlendState = paperAlpha;
    // The paper's alpha is written back over the mask's, so the next painting and the finished
    // surface see the paper's coverage and not a leftover mask.
    gui.DrawSprites(device, paper, paperSheet, Full, Full);

    // The caller's blend is restored, because Paint changes the state three times.
    device.BlendState = after;
  }

  /// <summary>Draws sprites in runs, one draw call per atlas and saturation, and then the texts</summary>
  private void Draw(
    GraphicsDevice device,
    List<MenuSprite> sprites,
    List<MenuText> texts,
    int width,
    int height,
    GuiText gui)
  {
    // Sprites are grouped only while neighbours share an atlas and saturation, so the list order
    // stays the draw order. A, A, B, A makes three draw calls, not two.
    for (var i = 0; i < sprites.Count;)
    {
      // A run of sprites of one atlas and saturation is one draw call
      var atlas = sprites[i].Atlas;
      var saturation = sprites[i].Saturation;

      // A missing surface skips its run of sprites
      if ((atlas == MenuAtlas.Shot ? Shot : atlases.GetValueOrDefault(atlas)) is not { } surface)
      {
        // Only the atlas is compared, so every following sprite of the missing surface is dropped
        // whatever its saturation.
        while (i < sprites.Count && sprites[i].Atlas == atlas)
        {
          i++;
        }

        continue;
      }

      batch.Clear();

      // The first sprite always matches its own run, so each pass advances i at least once and the
      // loop ends.
      while (i < sprites.Count && sprites[i].Atlas == atlas && sprites[i].Saturation == saturation)
      {
        var sprite = sprites[i];

        // A shot sprite with no source takes the shot's centred cut
        if (sprite.Atlas == MenuAtlas.Shot && sprite.Source.IsEmpty)
        {
          // The cut is worked out from the current shot's own size, so a resized shot needs no new
          // source.
          sprite = sprite with { Source = ShotCut(surface.Width, surface.Height) };
        }

        // Mirrored swaps the two horizontal coordinates to flip the sprite. A source spanning 0 to
        // 64 of a 256 wide surface samples u from 0.25 down to 0.
        var leftTexel = (float)sprite.Source.Left / surface.Width;
        var rightTexel = (float)sprite.Source.Right / surface.Width;

        batch.Add(new GuiSprite(
          sprite.At,
          sprite.At + sprite.Size,
          new Vector2(sprite.Mirrored ? rightTexel : leftTexel, (float)sprite.Source.Top / surface.Height),
          new Vector2(sprite.Mirrored ? leftTexel : rightTexel, (float)sprite.Source.Bottom / surface.Height),
          sprite.Colour));

        i++;
      }

      gui.DrawSprites(device, surface, batch, width, height, saturation);
    }

    // The texts, over the sprites
    foreach (var characters in texts)
    {
      // Text in an unknown font, or empty text, is skipped.
      if (!Fonts.TryGetValue(characters.Font, out var font) || characters.Text.Length == 0)
      {
        continue;
      }

      // A wrap of zero or less leaves the text as given.
      var fits = characters.Wrap > 0 ? font.Metrics.Wrap(characters.Text, characters.Wrap) : characters.Text;

      // A paragraph that grows upward laid out downward would shift by its own height
      var at = characters.FromBottom
        ? characters.At - new Vector2(0f, (fits.Count(c => c == '\n') + 1) * font.Metrics.LineHeight * characters.Scale)
        : characters.At;

      // A dark shadow, one pixel down and right
      if (characters.Shadow)
      {
        // The shadow is drawn first so the text covers it. Its alpha is 0.8 of the text's, so it
        // fades with the text.
        gui.Draw(
          device,
          font,
          fits,
          new Vector4(0f, 0f, 0f, 0.8f * characters.Colour.W),
          at + Vector2.One,
          characters.Scale,
          int.MaxValue,
          width,
          height,
          characters.Alignment);
      }

      gui.Draw(
        device,
        font,
        fits,
        characters.Colour,
        at,
        characters.Scale,
        int.MaxValue,
        width,
        height,
        characters.Alignment);
    }
  }

  public void Dispose()
  {
    // The atlases include the solid texel. The encoded surface is null until DrawAtlas first runs.
    paper.Dispose();

    foreach (var surface in atlases.Values)
    {
      surface.Dispose();
    }

    foreach (var font in Fonts.Values)
    {
      font.Dispose();
    }

    page.Dispose();
    atlas?.Dispose();
  }
}
