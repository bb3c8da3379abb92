using Microsoft.Xna.Framework;
using TelreLin.Content.Levels;
using TelreLin.Content.Localization;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Audio;
using TelreLin.Engine.Rendering;
using TelreLin.Game.Install;
using TelreLin.Game.Menu;
using Xunit;

namespace TelreLin.Tests.Game;

/// <summary>The Tome's pages steered by menu input, without a book drawn.</summary>
public sealed class MenuTests : IDisposable
{
	readonly string root = Directory.CreateTempSubdirectory("telrelin-menu-").FullName;
	readonly Host host;
	readonly TomeMenu menu;

	public MenuTests()
	{
		host = new Host(CampaignSaves.Load(Path.Combine(root, "campaign.json")));
		menu = new TomeMenu(host);
		menu.Open();
	}

	public void Dispose() => Directory.Delete(root, recursive: true);

	static MenuInput Down => MenuInput.None with { Vertical = 1 };
	static MenuInput Up => MenuInput.None with { Vertical = -1 };
	static MenuInput Accept => MenuInput.None with { Accept = true };
	static MenuInput Back => MenuInput.None with { Back = true };

	void Press(MenuInput input) => menu.Update(input, new Point(1280, 720), 1 / 60f);

	[Fact]
	public void APageMovesItsSelectionOnInputPassingOverDisabledEntries()
	{
		MenuPage main = menu.Page!;
		Assert.Equal(0, main.Selected);

		// The four greyed tiles after the first are passed over.
		Press(Down);
		Assert.Equal(5, main.Selected);
		Press(Down);
		Assert.Equal(6, main.Selected);
		// Down from the last entry wraps round to the first.
		Press(Down);
		Assert.Equal(0, main.Selected);
		Press(Up);
		Assert.Equal(6, main.Selected);
		Assert.Equal(4, host.Cues.Count(c => c == "ui_menu_scroll"));
	}

	[Fact]
	public void AcceptOpensTheEntryAndBackReturns()
	{
		Press(Accept);
		Assert.IsType<SlotsPage>(menu.Page);
		Assert.Equal(SlotsPage.FirstSlot, menu.Page!.Selected);

		// An empty slot starts a campaign at the first chapter and opens its lobby.
		Press(Accept);
		Assert.IsType<LobbyPage>(menu.Page);
		Assert.Equal(new CampaignSlot(0, 0), host.Saves[0]);

		Press(Back);
		Press(Back);
		Assert.IsType<MainPage>(menu.Page);
	}

	[Fact]
	public void BackOnTheFirstPageAsksToQuitAndTheBoxTakesTheInput()
	{
		Press(Back);
		Assert.True(menu.HasBox);

		// The page beneath is not moved while the box is up; yes is held first.
		Press(Down);
		Press(Up);
		Assert.Equal(0, menu.Page!.Selected);
		Press(Accept);

		Assert.False(menu.HasBox);
		Assert.True(host.Quitted);
	}

	[Fact]
	public void ASettingIsTurnedAndApplied()
	{
		menu.Push(SettingsPage.Sound(menu));

		Press(MenuInput.None with { Horizontal = -1 });
		Press(Down);
		Press(MenuInput.None with { Horizontal = 1 });

		Assert.Equal((GameSettings.DefaultVolume - 1, GameSettings.DefaultVolume + 1), (host.Settings.MusicVolume, host.Settings.SoundVolume));
	}

	[Fact]
	public void PagesDrawFromTheSheetsTheMenuPassLoads()
	{
		var picture = new MenuPicture();
		menu.Page!.Draw(picture);
		new EndPage(menu, 0, null).Draw(picture);

		// The main page's packed buttons come from the sprite sheet, its title tiles and back plate
		// from the pages sheet; the end page shows the level's captured picture.
		Assert.Equal([MenuAtlas.Spritesheets, MenuAtlas.Spritesheets, MenuAtlas.Pages, MenuAtlas.Pages, MenuAtlas.Pages,
			MenuAtlas.Spritesheets, MenuAtlas.Pages, MenuAtlas.Shot], picture.Page.Sprites.Select(s => s.Atlas));
	}

	/// <summary>The game as the pages see it: settings kept, cues and choices noted.</summary>
	sealed class Host(CampaignSaves saves) : IMenuHost
	{
		public List<string> Cues { get; } = [];
		public bool Quitted { get; private set; }
		public StringTable Strings => StringTable.Empty;
		public GameSettings Settings { get; private set; } = new();
		public CampaignSaves Saves => saves;
		public IReadOnlyList<string> Languages => ["eng"];
		public IReadOnlyList<Point> Resolutions => [new(1280, 720)];
		public IReadOnlyDictionary<int, MapCutscene> Cutscenes => new Dictionary<int, MapCutscene>();
		public void Apply(GameSettings settings) => Settings = settings;
		public void Cue(string name) => Cues.Add(name);
		public ISoundCue? Voice(SoundBanks bank, string cue) => null;
		public void PlayMusic(string cue) { }
		public void Play(int slot, int chapter, bool resume = false, Narration? narration = null) { }
		public void Quit() => Quitted = true;
	}
}
