using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content;
using TelreLin.Content.PolygonHead;
using TelreLin.Content.Xna;
using TelreLin.Engine.Hud;
using TelreLin.Engine.Text;
using TelreLin.Engine.Threading;

namespace TelreLin.Engine.Rendering;

/// <summary>
///   The GUI pass: what the player sees at all times.
///   Every dialog note is a framed board set above its speaker's head.
/// </summary>
public sealed partial class GuiPass : IDisposable
{
	/// <summary>Straight alpha blending.</summary>
	private static readonly BlendState Blend = BlendState.NonPremultiplied;

	/// <summary>A cutscene caption's fixed width.</summary>
	public const int CutsceneWidth = 640;

	/// <summary>The top row's height above the bottom of the window.</summary>
	public const float KeyTopRow = 140;

	/// <summary>The bottom row's height above the bottom of the window.</summary>
	public const float KeyBottomRow = 80;

	/// <summary>Each key's element sign.</summary>
	public const float KeyIcon = 50;

	/// <summary>Each key's plate.</summary>
	public const float KeyPlate = 25;

	/// <summary>The top bar's top edge.</summary>
	public const float TopBarTop = 8;

	/// <summary>The top bar's bottom edge.</summary>
	public const float TopBarBottom = 32;

	/// <summary>Each end cap's width, not stretched with the bar.</summary>
	public const float TopBarCap = 96;

	/// <summary>Between the frame's ends and the fill.</summary>
	public const float TopBarInset = 16;

	/// <summary>The dialog frame's picture.</summary>
	public const string Frame = "UI/HUD/Dialog_Say";

	/// <summary>The frame's border, in points.</summary>
	public const int Border = 32;

	private readonly GameEffect box;
	private readonly Texture2D frame;
	private readonly VertexBuffer grid;
	private readonly IndexBuffer slices;

	/// <summary>
	/// Built only by Build. The textures and buffers passed in belong to this pass, and Dispose
	/// releases them.
	/// </summary>
	private GuiPass(GuiText text, GameEffect box, Texture2D frame,
		IReadOnlyDictionary<string, GuiFont> fonts,
		VertexBuffer grid, IndexBuffer slices,
		(GameEffect Effect, Texture2D Pad, Texture2D Keyboard) prompt)
	{
		Text = text;
		this.box = box;
		this.frame = frame;
		this.Fonts = fonts;
		this.grid = grid;
		this.slices = slices;
		this.prompt = prompt.Effect;
		this.padPrompt = prompt.Pad;
		this.keyboardPrompt = prompt.Keyboard;
	}

	/// <summary>The language the fonts were read in; the renderer compares and replaces.</summary>
	public string Language
	{
		get;
		private set;
	} = "eng";

	/// <summary>One frame's sprites: height-dependent, so rebuilt each draw.</summary>
	private readonly List<GuiSprite> sprites = new();

	/// <summary>Each tutorial text laid once, wrapped with its measured width and height.</summary>
	private readonly Dictionary<string, (string Text, int Width, int Height)> tutorialTexts = new();

	/// <summary>The demonstration's pieces, rebuilt each frame they show.</summary>
	private readonly List<ClipPiece> clipPieces = new();

	/// <summary>The pieces' sprites.</summary>
	private readonly List<GuiSprite> clipSprites = new();

	public GuiText Text
	{
		get;
	}

	/// <summary>Replaced by <see cref="SetFonts"/> when the language changes.</summary>
	public IReadOnlyDictionary<string, GuiFont> Fonts { get; private set; }

	/// <summary>Everything needing uploading before the first frame.</summary>
	public IEnumerable<GameEffect> Effects =>
		[Text.Effect, box, prompt];

	/// <summary>Loads this pass's pictures, fonts and shaders, then builds it on the graphics thread.</summary>
	public static async Task<GuiPass> Load(ShaderLibrary shaders, RenderQueue<GraphicsDevice> gpu,
		ContentLoader loader, string language)
	{
		ArgumentNullException.ThrowIfNull(shaders);
		ArgumentNullException.ThrowIfNull(gpu);
		ArgumentNullException.ThrowIfNull(loader);

		// Any asset that isn't a picture fails the whole load, naming the asset.
		Texture2DContent Picture(string asset) =>
			loader.LoadUncached(asset).Root as Texture2DContent
			?? throw new InvalidDataException($"{asset} is not a picture");

		// Order matters: Build reads these by index, 0 the frame, 1 and 2 the prompt buttons, 3
		// the HUD atlas, 4 the digits, 5 and 6 the two magick sheets.
		var pictures = new[]
		{
			Frame, PadPrompt, KeyboardPrompt, HudAtlas, DigitsAtlas, MagicksAtlas, MagicksAtlas2
		}.Select(Picture).ToArray();
		// The demonstration picture is optional; without it DrawClip draws no key strip, and the
		// hint text still shows.
		var clips = loader.Files.Exists("UI/HUD/Tutorial.xnb")
			            ? Picture("UI/HUD/Tutorial")
			            : null;
		var fonts = ReadFonts(loader, language);
		// Order matters here too: Build takes the text effect at 0, the box at 1 and the prompt at
		// 2.
		var effects = new[]
		{
			shaders.Load("GUIBasicEffect"),
			shaders.Load("TextBoxEffect"),
			shaders.Load("NotifierButtonEffect")
		};
		// Only the shaders load asynchronously; the pictures and fonts above were read on this
		// thread.
		await Task.WhenAll(effects).ConfigureAwait(false);

		// GPU objects must be made on the graphics thread, so building is queued there.
		var built = await gpu.Enqueue(device => Build(device, effects.Select(e => e.Result).ToArray(),
			                              pictures, fonts, clips)).ConfigureAwait(false);
		// Language starts as "eng" and is set only after the pass is built.
		built.Language = language;
		return built;
	}

	/// <summary>Each of a language's three bitmap fonts and the atlas its glyphs index.</summary>
	public static Dictionary<string, (BitmapFontContent Font, Texture2DContent Atlas)> ReadFonts(
		ContentLoader loader, string language)
	{
		ArgumentNullException.ThrowIfNull(loader);
		ArgumentNullException.ThrowIfNull(language);

		// Each font's own file, falling back to English where a language has none.
		return FontNames.ToDictionary(n => n, n =>
		{
			var own = $"Languages/{language}/Font/{n}";
			// The fallback is per font, so one language can mix its own fonts with English ones.
			// Language still reports the requested name.
			var asset = loader.Files.Exists(own + ".xnb") ? own : $"Languages/eng/Font/{n}";
			var font = loader.LoadUncached(asset).Root as BitmapFontContent
			           ?? throw new InvalidDataException($"{n} is not a bitmap font");
			// A font's atlas is either embedded in its file or a reference resolved against the
			// font's own asset.
			var atlas = font.Texture.Inline
			            ?? (font.Texture.External is { } reference
				                ? loader.LoadReference(asset, reference).Root as Texture2DContent
				                : null)
			            ?? throw new InvalidDataException($"{n} has no atlas");
			return (font, atlas);
		});
	}

	/// <summary>
	///   Replaces the three fonts with another language's, and disposes the superseded GPU textures.
	/// </summary>
	public void SetFonts(GraphicsDevice device, string language,
		Dictionary<string, (BitmapFontContent Font, Texture2DContent Atlas)> fonts)
	{
		ArgumentNullException.ThrowIfNull(device);
		ArgumentNullException.ThrowIfNull(fonts);

		// The new fonts are built before the old ones are disposed, so a failure leaves the
		// current fonts in place and usable.
		var built = MakeFonts(device, fonts);
		foreach (var font in Fonts.Values)
		{
			font.Dispose();
		}

		Fonts = built;
		Language = language;
		// The cached wraps were measured with the old fonts' metrics.
		tutorialTexts.Clear();
	}

	private static Dictionary<string, GuiFont> MakeFonts(GraphicsDevice device,
		Dictionary<string, (BitmapFontContent Font, Texture2DContent Atlas)> fonts)
	{
		// Fonts go into this dictionary as they are built, so a failure partway can release
		// exactly those.
		var built = new Dictionary<string, GuiFont>();
		try
		{
			foreach (var (name, (font, atlas)) in fonts)
			{
				built[name] = new GuiFont(new BitmapFont(font, BitmapFont.SpacingOf(name)),
					GpuLevel.CreateTexture2D(device, atlas));
			}

			return built;
		}
		catch
		{
			// Releases the fonts built so far, then rethrows, so no atlas texture is left behind.
			foreach (var font in built.Values)
			{
				font.Dispose();
			}

			throw;
		}
	}

	/// <summary>Builds the buffers and textures on the graphics server thread.</summary>
	private static GuiPass Build(GraphicsDevice device, GameEffect[] effects,
		Texture2DContent[] pictures, Dictionary<string, (BitmapFontContent, Texture2DContent)> fonts,
		Texture2DContent? clipPictures)
	{
		// Indexes follow the effect order in Load.
		var text = effects[0];
		var box = effects[1];
		// Fails at load if a shader lacks any parameter that DrawFrame or the prompt sets.
		EffectChecks.Require(box, "ScreenSize", "Position", "Size", "Scale", "BorderSize",
			"Color", "Texture");
		var prompt = effects[2];
		EffectChecks.Require(prompt, "ScreenSize", "Position", "Width", "Scale", "Color", "Texture");

		// Every GPU object is added here as soon as it exists, so a failure partway disposes
		// exactly those made so far.
		var owned = new List<IDisposable>();
		try
		{
			var textBox = new GuiText(text);
			var textures = new Texture2D[pictures.Length];
			for (var i = 0; i < pictures.Length; i++)
			{
				owned.Add(textures[i] = GpuLevel.CreateTexture2D(device, pictures[i]));
			}

			// Index 0 is Frame; the rest follow the picture order in Load.
			var frame = textures[0];
			Texture2D? clipTextures = null;
			if (clipPictures is not null)
			{
				owned.Add(clipTextures = GpuLevel.CreateTexture2D(device, clipPictures));
			}

			var widgets = MakeFonts(device, fonts);
			owned.AddRange(widgets.Values);

			// 16 vertices fit 16-bit indices. Both buffers are filled once here and never
			// rewritten.
			var (vertices, indices) = Grid();
			var grid = new VertexBuffer(device, VertexPositionNormalTexture.VertexDeclaration,
				vertices.Length, BufferUsage.WriteOnly);
			owned.Add(grid);
			grid.SetData(vertices);
			var slices = new IndexBuffer(device, IndexElementSize.SixteenBits, indices.Length,
				BufferUsage.WriteOnly);
			owned.Add(slices);
			slices.SetData(indices);

			return new GuiPass(textBox, box, frame,
				widgets, grid, slices, (prompt, textures[1], textures[2]))
			{
				hud = textures[3],
				digits = textures[4],
				magicks = (textures[5], textures[6]),
				clips = clipTextures
			};
		}
		catch
		{
			owned.ForEach(o => o.Dispose());
			throw;
		}
	}

	/// <summary>
	///   The frame's nine slices: a four by four grid of vertices, its corners a quarter
	///   of the texture each, and the normals telling the shader which way each border grows.
	/// </summary>
	public static (VertexPositionNormalTexture[] Vertices, short[] Indices) Grid()
	{
		// Columns 0 and 1 share x = -0.5, and 2 and 3 share 0.5. Only their normals (-1, 0, 0, 1)
		// tell border vertices from inner ones.
		float[] positions = { -0.5f, -0.5f, 0.5f, 0.5f };
		float[] normals = { -1, 0, 0, 1 };
		// UVs at 0.25 and 0.75 give each corner slice a quarter of the texture.
		float[] uvs = { 0, 0.25f, 0.75f, 1 };
		var vertices = new VertexPositionNormalTexture[16];
		for (var row = 0; row < 4; row++)
		{
			for (var column = 0; column < 4; column++)
			{
				vertices[row * 4 + column] = new VertexPositionNormalTexture(
					new Vector3(positions[column], positions[row], 0),
					new Vector3(normals[column], normals[row], 0),
					new Vector2(uvs[column], uvs[row]));
			}
		}

		// Two triangles per cell over 3 by 3 cells: 54 indices and 18 triangles, as DrawFrame
		// draws them.
		var indices = new List<short>();
		for (var row = 0; row < 3; row++)
		{
			for (var column = 0; column < 3; column++)
			{
				// For each cell, corner and corner + 1 are its top edge, corner + 4 and corner + 5
				// the vertices below them.
				var corner = (short)(row * 4 + column);
				indices.AddRange(new short[]
				{
					corner, (short)(corner + 1), (short)(corner + 4),
					(short)(corner + 1), (short)(corner + 5), (short)(corner + 4)
				});
			}
		}

		return (vertices, indices.ToArray());
	}

	/// <summary>
	///   Draws one speech balloon, its effect's <c>ScreenSize</c> set first.
	///   <paramref name="colour"/> defaults the shader to white.
	/// </summary>
	public void DrawFrame(
		GraphicsDevice device, Vector2 centre, Point size, float scale, int width, int height,
		Vector4? colour = null)
	{
		// ScreenSize is set on every call because the window size can change between frames.
		var parameters = new FnaEffectParameters(box.Effect);
		parameters.SetValue("ScreenSize", new Vector2(width, height));
		parameters.SetValue("Position", centre);
		parameters.SetValue("Size", new Vector2(size.X, size.Y));
		parameters.SetValue("Scale", scale);
		parameters.SetValue("BorderSize", Border);
		// A null colour draws the frame untinted.
		parameters.SetValue("Color", colour ?? Vector4.One);
		parameters.SetValue("Texture", frame);

		device.SetVertexBuffer(grid);
		device.Indices = slices;
		foreach (var pass in box.Effect.CurrentTechnique.Passes)
		{
			pass.Apply();
			// The whole nine-slice grid: 16 vertices and 18 triangles.
			device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 16, 0, 18);
		}
	}

	public void Dispose()
	{
		grid.Dispose();
		slices.Dispose();
		frame.Dispose();
		foreach (var font in Fonts.Values)
		{
			font.Dispose();
		}

		padPrompt.Dispose();
		keyboardPrompt.Dispose();
		hud.Dispose();
		digits.Dispose();
		magicks.One.Dispose();
		magicks.Two.Dispose();
		clips?.Dispose();
	}

	/// <summary>The key plate's region of the HUD atlas.</summary>
	public static readonly Rectangle Plate = new(0, 0, 25, 25);

	/// <summary>The key shadow's region of the HUD atlas.</summary>
	public static readonly Rectangle Shadow = new(25, 0, 25, 25);

	/// <summary>The top bar frame's band.</summary>
	public static readonly Rectangle TopBarFrame = new(0, 48, 256, 24);

	/// <summary>The top bar ornament's band, drawn over the fill.</summary>
	public static readonly Rectangle TopBarOrnament = new(0, 24, 256, 24);

	/// <summary>The top bar fill's region, stretched to its share.</summary>
	public static readonly Rectangle TopBarFill = new(76, 72, 8, 24);

	/// <summary>A dialog hint's element icon size.</summary>
	public const int HintIconSize = 50;

	/// <summary>Between the icon and the text.</summary>
	public const int HintIconGap = 6;

	/// <summary>A magick picture's width.</summary>
	public const int MagickWidth = 400;

	/// <summary>Its height.</summary>
	public const int MagickHeight = 250;

	/// <summary>How many magicks the first sheet holds.</summary>
	public const int MagicksPerSheet = 37;

	/// <summary>
	/// Strings for codes 0 to 127 are made once, so drawing a key's letter each frame doesn't
	/// allocate.
	/// </summary>
	private static readonly string[] Ascii = Enumerable.Range(0, 128).Select(c => ((char)c).ToString()).ToArray();

	/// <summary>Which of <see cref="magicks"/>'s two sheets holds this magick, and its cell.</summary>
	public static (bool Second, Rectangle Region)? MagickCell(TelreLin.Gameplay.Spells.MagickType magick)
	{
		var value = (int)magick;
		// Zero and negative values have no picture.
		if (value <= 0)
		{
			return null;
		}

		// Values from 37 go to the second sheet, counted from its first cell. Each sheet has five
		// cells a row; for example, 42 gives the second sheet at index 5, column 0, row 1, which
		// is (0, 250, 400, 250).
		var second = value >= MagicksPerSheet;
		var i = second ? value - MagicksPerSheet : value;
		return (second, new Rectangle(i % 5 * MagickWidth, i / 5 * MagickHeight,
			MagickWidth, MagickHeight));
	}

	/// <summary>Wrapped and laid once: the text is constant while its note shows.</summary>
	private (string Text, int Width, int Height) Laid(GuiFont font, string text)
	{
		// Keyed by text alone, since SetFonts clears the cache whenever the fonts change. At eight
		// entries the whole cache is dropped rather than one entry.
		if (!tutorialTexts.TryGetValue(text, out var laid))
		{
			if (tutorialTexts.Count >= 8) tutorialTexts.Clear();
			var wrapped = font.Metrics.Wrap(text, TutorialWrap);
			var (width, height) = font.Metrics.Measure(wrapped);
			tutorialTexts[text] = laid = (wrapped, width, height);
		}

		return laid;
	}

	/// <summary>A dialog hint's size: the given one, else the text beside its picture.</summary>
	public static Point DialogHintSize(Point text, Point picture, float scale, Vector2? given) =>
		given is { } size
			? new Point((int)size.X, (int)size.Y)
			: new Point(text.X + (int)(picture.X * scale), Math.Max(text.Y,
				(int)(Math.Max(picture.Y, HintIconSize) * scale)));
}
