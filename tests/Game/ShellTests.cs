using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TelreLin.Engine;
using TelreLin.Engine.Threading;
using TelreLin.Game.Install;
using TelreLin.Game.Menu;
using TelreLin.Game.Shell;
using Xunit;

namespace TelreLin.Tests.Game;

/// <summary>The long-running shell over a content folder made here, steered by key presses.</summary>
public sealed class ShellTests : IDisposable, IGameHost
{
	const double Dt = 1 / 60.0;
	readonly string root = Directory.CreateTempSubdirectory("telrelin-shell-").FullName;
	readonly ShellContent content;
	readonly ShellSimulation shell;

	public ShellTests()
	{
		string folder = Path.Combine(root, "Magicka", "Content");
		Directory.CreateDirectory(Path.Combine(folder, "Levels"));
		content = ShellContent.Open(folder, new GameSettings(), Path.Combine(root, "settings.json"),
			Path.Combine(root, "campaign.json"), sound: false);
		shell = new ShellSimulation(this, content, new ShellSignals(), [new Point(1280, 720)], new Point(1280, 720));
	}

	public void Dispose()
	{
		content.Dispose();
		Directory.Delete(root, recursive: true);
	}

	public LatestValue<InputState> Input { get; } = new(default);
	public bool ExitRequested { get; private set; }
	public void RequestExit() => ExitRequested = true;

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

	[Fact]
	public void ANewCampaignGoesFromTheMainMenuThroughTheIntroToItsFirstChapter()
	{
		Run(0.1);
		Assert.Equal(ShellMode.Menu, shell.Mode);
		Assert.IsType<MainPage>(shell.Menu.Page);

		// New game, the first slot, then start in its lobby: the first chapter opens on the intro.
		Press(Keys.Enter);
		Press(Keys.Enter);
		Press(Keys.Enter);
		Assert.IsType<IntroPage>(shell.Menu.Page);
		Assert.Equal(new CampaignSlot(0, 0), shell.Saves[0]);

		// The intro is skipped once it has been shown a moment, and fades into the chapter.
		Run(1);
		Press(Keys.Enter);
		Run(IntroPage.FadeTime + 0.1);
		Assert.Equal(ShellMode.Loading, shell.Mode);

		// This content has no level, so the chapter fails to load and the shell goes back to the
		// slot's lobby, saying why.
		for (int wait = 0; wait < 500 && shell.Mode == ShellMode.Loading; wait++)
		{
			Thread.Sleep(10);
			Run(Dt);
		}
		Assert.Equal(ShellMode.Menu, shell.Mode);
		Assert.IsType<LobbyPage>(shell.Menu.Page);
		Assert.True(shell.Menu.HasBox);
		Assert.Null(shell.Level);
	}
}
