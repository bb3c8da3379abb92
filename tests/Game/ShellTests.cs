using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TelreLin.Engine;
using TelreLin.Engine.Scripting;
using TelreLin.Engine.Threading;
using TelreLin.Game.Install;
using TelreLin.Game.Menu;
using TelreLin.Game.Shell;
using TelreLin.Gameplay.Characters;
using TelreLin.Tests.Content;
using Xunit;

namespace TelreLin.Tests.Game;

/// <summary>The long-running shell over a content folder made here, steered by key presses.</summary>
public sealed class ShellTests : IDisposable, IGameHost
{
	const double Dt = 1 / 60.0;
	readonly string root = Directory.CreateTempSubdirectory("telrelin-shell-").FullName;
	readonly string folder;
	ShellContent? content;
	ShellSimulation shell = null!;
	readonly ShellSignals signals = new();

	public ShellTests()
	{
		folder = Path.Combine(root, "Magicka", "Content");
		Directory.CreateDirectory(Path.Combine(folder, "Levels"));
	}

	public void Dispose()
	{
		shell?.Close();
		content?.Dispose();
		Directory.Delete(root, recursive: true);
	}

	public LatestValue<InputState> Input { get; } = new(default);
	public void RequestExit() { }

	void Open()
	{
		content = ShellContent.Open(folder, new GameSettings(), Path.Combine(root, "settings.json"),
			Path.Combine(root, "campaign.json"), sound: false);
		shell = new ShellSimulation(this, content, signals, [new Point(1280, 720)], new Point(1280, 720));
	}

	void Write(string path, byte[] bytes)
	{
		string full = Path.Combine(folder, path);
		Directory.CreateDirectory(Path.GetDirectoryName(full)!);
		File.WriteAllBytes(full, bytes);
	}

	void Write(string path, string text) => Write(path, System.Text.Encoding.UTF8.GetBytes(text));

	/// <summary>Runs the shell for <paramref name="seconds"/> with <paramref name="keys"/> held.</summary>
	void Run(double seconds, params Keys[] keys)
	{
		Input.Value = new InputState(true, new KeyboardState(keys), default, default, new Point(1280, 720));
		for (double t = 0; t < seconds; t += Dt)
			shell.Tick(Dt);
	}

	/// <summary>One press and release of a key.</summary>
	void Press(Keys key)
	{
		Run(Dt, key);
		Run(Dt);
	}

	/// <summary>Ticks until the chapter being loaded has come in, or failed.</summary>
	void Load()
	{
		for (int wait = 0; wait < 1000 && shell.Mode == ShellMode.Loading; wait++)
		{
			Thread.Sleep(10);
			Run(Dt);
		}
	}

	[Fact]
	public void ANewCampaignGoesFromTheMainMenuToItsFirstChapterAndOnWhenItIsWon()
	{
		// The first chapter as the game's files give it, the wizard who plays it, and the map
		// cutscene the second chapter opens with.
		Write("Levels/Wizard_Castle.lvl", "<Level><Name>Wizard_Castle</Name><Description>d</Description><Loading>l</Loading>" +
			"<Start scene=\"hall\" area=\"start\"/><Scenes><Scene>Scenes/hall.xml</Scene></Scenes></Level>");
		Write("Levels/Scenes/hall.xml", "<Scene><Model>../../Models/hall</Model></Scene>");
		Write("Models/hall.xnb", Hall());
		Write("Levels/Cutscenes.xml", "<Cutscenes><Cutscene level=\"1\" duration=\"5\"/></Cutscenes>");
		Write("data/characters/wizard.xnb", Wizard());
		Write("data/characters/wizard_skeleton.xnb", Skeleton());
		Write("Languages/eng/Font/Maiandra16.xnb", Font());
		Write("Levels/Dialog_Fairy.xml", "<Dialogs/>");
		Write("Languages/eng/game.loctable.xml", "<Workbook><Worksheet><Table><Row><Cell>#add_game_victory</Cell><Cell>Victory</Cell></Row></Table></Worksheet></Workbook>");
		Open();
		Run(0.1);
		Assert.Equal(ShellMode.Menu, shell.Mode);
		Assert.IsType<MainPage>(shell.Menu.Page);

		// New game, the first slot, then start in its lobby: the first chapter opens on the intro,
		// which is skipped once it has been shown a moment and fades into the chapter.
		Press(Keys.Enter);
		Press(Keys.Enter);
		Press(Keys.Enter);
		Assert.IsType<IntroPage>(shell.Menu.Page);
		Run(1);
		Press(Keys.Enter);
		Run(IntroPage.FadeTime + 0.1);
		Assert.Equal(ShellMode.Loading, shell.Mode);
		Load();
		Assert.Equal(ShellMode.Play, shell.Mode);
		// The drawing thread shows the level's first picture, as the shell waits for it to.
		Run(Dt);
		var frame = new ShellFrame();
		shell.WriteFrame(frame, default);
		Assert.Equal(ShellMode.Loading, frame.Mode);
		signals.Shown = frame.Level;
		Run(1);
		Assert.Equal("hall", shell.Level!.Scene!.Definition.Name);
		Assert.Null(shell.Ending);

		// The level's script wins it: the victory plays out, the slot moves on to the second
		// chapter, and the Tome opens on that chapter's map cutscene.
		shell.Level.Requests.Add(new EndGameRequest(EndGameCondition.Win, Phony: false));
		Run(Dt);
		Assert.Equal(EndGameCondition.Victory, shell.Ending?.Outcome);
		Run(LevelEnding.Over + LevelEnding.Hold + 1);

		Assert.Equal(ShellMode.Menu, shell.Mode);
		Assert.Null(shell.Level);
		Assert.IsType<MapCutscenePage>(shell.Menu.Page);
		CampaignSlot saved = shell.Saves[0]!;
		Assert.Equal((1, 1), (saved.Chapter, saved.Reached));
		Assert.True(saved.Seconds > 0.9, "the time played was not kept");
	}

	[Fact]
	public void AChapterThatDoesNotLoadGoesBackToTheMenuSayingWhy()
	{
		Open();
		shell.Play(0, 2);
		Assert.Equal(ShellMode.Loading, shell.Mode);

		Load();

		Assert.Equal(ShellMode.Menu, shell.Mode);
		Assert.True(shell.Menu.HasBox);
		Assert.Null(shell.Level);
	}

	/// <summary>The wizard's character template: a body with an idle clip, on its skeleton beside it.</summary>
	static byte[] Wizard()
	{
		var xnb = new XnbWriter();
		xnb.Id(xnb.Reader("Magicka.ContentReaders.CharacterTemplateReader, Magicka"))
			.String("wizard").String("").Int((int)Factions.Wizard).Int(0).Bytes(new byte[7])
			.UInt(0).UInt(0).UInt(0) // no sounds, gibs or lights
			.Bytes(Floats(1000)).Int(1).Bytes([0]).Bytes(Floats(0, 0)).Int(0).Bytes(Floats(0)).Int(0).Int(0).Bytes([0, 0]).Int(0)
			.Bytes(Floats(0, 1, 1.5f, 0.5f, 80, 4, 10, 0, 0)) // panic, zap, length, radius, mass, speed, turn, bleed, stun
			.Int(0).String("").UInt(0).UInt(0) // material, inventory, no resistances or model variants
			.String("wizard_skeleton").UInt(0);
		// The weapon classes' animation sets: the first holds the idle.
		xnb.UInt(1).String("idle").String("idle").Bytes(Floats(1, 0.1f)).Bytes([1]).UInt(0);
		for (int set = 1; set < 27; set++)
			xnb.UInt(0);
		return xnb.UInt(0).Int(0) // no equipment or conditions
			.Bytes(Floats(new float[13])).Bytes([0]).Bytes(Floats(0)) // AI weights
			.UInt(0).UInt(0).UInt(0).UInt(0) // abilities, moves, buffs, auras
			.Uncompressed();
	}

	/// <summary>A skinned model of one bone and one empty clip, with no mesh.</summary>
	static byte[] Skeleton()
	{
		var xnb = new XnbWriter { SharedResources = 2 };
		int model = xnb.Reader("XNAnimation.Pipeline.SkinnedModelReader, XNAnimation");
		int bone = xnb.Reader("XNAnimation.Pipeline.SkinnedModelBoneReader, XNAnimation");
		int clip = xnb.Reader("XNAnimation.Pipeline.AnimationClipReader, XNAnimation");
		xnb.Id(model).Id(0).UInt(1).Id(1).UInt(1).Id(2);
		xnb.Id(bone).Bytes(BitConverter.GetBytes((ushort)0)).String("root")
			.Bytes(Floats(0, 0, 0, 0, 0, 0, 1, 1, 1, 1))
			.Bytes(Floats(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1))
			.Id(0).UInt(0);
		xnb.Id(clip).String("idle").Bytes(Floats(1)).UInt(0);
		return xnb.Uncompressed();
	}

	/// <summary>The level's model: a floor to stand on and walk over, and the first player's start.</summary>
	static byte[] Hall()
	{
		var xnb = new XnbWriter();
		int model = xnb.Reader("Magicka.ContentReaders.LevelModelReader, Magicka");
		int list = xnb.Reader("Microsoft.Xna.Framework.Content.ListReader`1[[Microsoft.Xna.Framework.Vector3, Microsoft.Xna.Framework]], Microsoft.Xna.Framework");
		float[] corners = [-100, 0, -100, 100, 0, -100, 100, 0, 100, -100, 0, 100];
		xnb.Id(model).Id(0).UInt(0).UInt(0).UInt(0).UInt(0).UInt(0).UInt(0); // no scene graph, parts, lights, effects, entities, liquids or fields
		xnb.Bytes([1]).Id(list).UInt(4).Bytes(Floats(corners)).UInt(2).Int(0).Int(2).Int(1).Int(0).Int(3).Int(2);
		xnb.Bytes(new byte[9]).Bytes([0]).UInt(0); // the other collision slots, no physics objects, no triggers
		xnb.UInt(1).String("start0").Bytes(Floats(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 10, 0, 5, 1)).Bytes(Floats(1));
		// The same floor to walk on: two triangles, each the other's neighbour.
		xnb.Bytes(BitConverter.GetBytes((ushort)4)).Bytes(Floats(corners)).Bytes(BitConverter.GetBytes((ushort)2))
			.Bytes(Shorts(0, 2, 1, 1, ushort.MaxValue, ushort.MaxValue)).Bytes(Floats(1, 1, 1)).Bytes([0])
			.Bytes(Shorts(0, 3, 2, ushort.MaxValue, ushort.MaxValue, 0)).Bytes(Floats(1, 1, 1)).Bytes([0]);
		return xnb.Uncompressed();
	}

	static byte[] Shorts(params ushort[] values) => [.. values.SelectMany(BitConverter.GetBytes)];

	/// <summary>The dialogue window's bitmap font: its line height and one glyph, with no picture.</summary>
	static byte[] Font()
	{
		var xnb = new XnbWriter();
		return xnb.Id(xnb.Reader("PolygonHead.Pipeline.BitmapFontReader, PolygonHead")).Int(16).Int(12).Bytes("a"u8.ToArray())
			.Id(0).UInt(1).Bytes("a"u8.ToArray()).Int(0).Int(0).Int(8).Int(12).Int(0).Int(8).Bytes([0]).UInt(0).Uncompressed();
	}

	static byte[] Floats(params float[] values) => [.. values.SelectMany(BitConverter.GetBytes)];
}
