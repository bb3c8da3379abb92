/*
 * Checks install handling: GameSettings saved and loaded as JSON, finding an install folder either
 * directly or through a library-folders file, and InstallChooser's question loop. Magicka makes
 * folders shaped like an install, with Content/Levels and Content/Audio, under a temporary root
 * that Dispose removes. Questions replays scripted button and folder answers in order and records
 * every message, start folder and notice. This lets tests check both what the chooser returns and
 * what it asked.
 */
using TelreLin.Game.Install;
using Xunit;

namespace TelreLin.Tests.Game;

/// <summary>Finding Magicka, asking for it, and the settings that remember it.</summary>
public sealed class InstallTests : IDisposable
{
	readonly string root = Directory.CreateTempSubdirectory("telrelin-install-").FullName;

	public void Dispose() => Directory.Delete(root, recursive: true);

	/// <summary>A Magicka folder as the game reads one: Content with Levels and Audio in it.</summary>
	string Magicka(params string[] at)
	{
		string folder = Path.Combine([root, .. at]);
		Directory.CreateDirectory(Path.Combine(folder, "Content", "Levels"));
		Directory.CreateDirectory(Path.Combine(folder, "Content", "Audio"));
		return folder;
	}

	[Fact]
	public void SettingsSaveAndLoadBackTheSame()
	{
		string path = Path.Combine(root, "data", "settings.json");
		var settings = new GameSettings { MagickaFolder = "/games/Magicka", MusicVolume = 3, Language = "ger", Width = 1600, Height = 900, Fullscreen = true, InterfaceSize = 150 };

		settings.Save(path);

		Assert.Equal(settings, GameSettings.Load(path));
		// No .part file is left beside the saved settings.
		Assert.False(File.Exists(path + ".part"));
	}

	[Fact]
	public void SettingsMissingOrCorruptAreTheDefaults()
	{
		string path = Path.Combine(root, "settings.json");
		// A missing file loads as the defaults rather than throwing.
		Assert.Equal(new GameSettings(), GameSettings.Load(path));

		File.WriteAllText(path, "{ \"MusicVolume\": ");
		// A truncated file also loads as the defaults.
		Assert.Equal(new GameSettings(), GameSettings.Load(path));
	}

	[Fact]
	public void SettingsReadAreClampedToWhatTheMenuOffers()
	{
		string path = Path.Combine(root, "settings.json");
		File.WriteAllText(path, """{ "MusicVolume": 99, "SoundVolume": -4, "Language": "../eng", "Width": 0, "Height": 20000, "InterfaceSize": 123, "HealthBars": "Default" }""");

		GameSettings read = GameSettings.Load(path);

		// A volume of 99 drops to MaxVolume, -4 rises to 0, and ../eng is read as eng.
		Assert.Equal((GameSettings.MaxVolume, 0, "eng"), (read.MusicVolume, read.SoundVolume, read.Language));
		// A width of 0, a height of 20000 and an interface size of 123 all read back as null.
		Assert.Null(read.Width);
		Assert.Null(read.Height);
		Assert.Null(read.InterfaceSize);
	}

	[Fact]
	public void InstallIsFoundFromItsFolderOrItsContentFolder()
	{
		string folder = Magicka("Magicka");

		Assert.Equal(folder, MagickaInstall.At(folder)?.Folder);
		// The Content folder, even with a trailing separator, resolves to its parent install.
		Assert.Equal(folder, MagickaInstall.At(Path.Combine(folder, "Content") + Path.DirectorySeparatorChar)?.Folder);
		// The root has no Content folder, and a blank path finds nothing, so both give null.
		Assert.Null(MagickaInstall.At(root));
		Assert.Null(MagickaInstall.At("  "));
	}

	[Fact]
	public void InstallIsFoundThroughSteamsLibraryFolders()
	{
		string steam = Path.Combine(root, "steam");
		string library = Path.Combine(root, "library");
		string folder = Magicka("library", "steamapps", "common", "Magicka");
		Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
		// Steam writes its paths with doubled backslashes; a forward-slash path reads as it is.
		File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
			"\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + library.Replace("\\", "\\\\") + "\"\n\t\t\"apps\" { \"42910\" \"1\" }\n\t}\n}\n");

		// The null and missing folders are skipped, and the library path read from
		// libraryfolders.vdf leads to steamapps/common/Magicka.
		Assert.Equal(folder, MagickaInstall.Find([null!, Path.Combine(root, "nothing")], [steam])?.Folder);
		// A given folder wins over Steam's.
		string given = Magicka("given");
		Assert.Equal(given, MagickaInstall.Find([given], [steam])?.Folder);
	}

	[Fact]
	public void ChooserGivesUpWhenCancelledThenQuit()
	{
		var questions = new Questions(buttons: [0, 1], folders: [FolderAnswer.Cancelled]);

		// The answers are button 0 and then 1. The cancelled pick loops back to the NotFound
		// question, and button 1 ends with no install.
		Assert.Null(InstallChooser.Ask(questions));
		// A cancelled dialogue asks the same question again.
		Assert.Equal([InstallChooser.NotFound, InstallChooser.NotFound], questions.Asked);
		Assert.Empty(questions.Told);
	}

	[Fact]
	public void ChooserTellsHowElseWhenTheDialogueFails()
	{
		var questions = new Questions(buttons: [0], folders: [FolderAnswer.Failed("no portal")]);

		// A failed pick is told once with its reason, and the chooser returns null without asking
		// again, since a further question would run past the single scripted button.
		Assert.Null(InstallChooser.Ask(questions));
		Assert.Single(questions.Told);
		Assert.Contains("no portal", questions.Told[0]);
	}

	[Fact]
	public void ChooserAsksAgainFromAWrongFolderUntilMagickaIsChosen()
	{
		string wrong = Path.Combine(root, "wrong");
		Directory.CreateDirectory(wrong);
		string folder = Magicka("Magicka");
		var questions = new Questions(buttons: [0, 0], folders: [new(wrong), new(folder)]);

		// The first pick starts at /start. The wrong folder is refused, the next question names
		// it, and the second pick starts from it.
		Assert.Equal(folder, InstallChooser.Ask(questions, "/start")?.Folder);
		Assert.Equal(["/start", wrong], questions.Starts);
		Assert.StartsWith(string.Format(InstallChooser.NotMagicka, wrong), questions.Asked[1]);
	}

	/// <summary>The player's answers, given in order, and what they were asked.</summary>
	sealed class Questions(int[] buttons, FolderAnswer[] folders) : IInstallQuestions
	{
		int button, folder;
		public List<string> Asked { get; } = [];
		public List<string> Starts { get; } = [];
		public List<string> Told { get; } = [];

		public int Ask(string message, IReadOnlyList<string> options)
		{
			Asked.Add(message);
			// Each call takes the next scripted answer. Running out of answers throws, so an
			// unexpected extra question fails the test.
			return buttons[button++];
		}

		public FolderAnswer PickFolder(string start)
		{
			Starts.Add(start);
			return folders[folder++];
		}

		public void Tell(string message) => Told.Add(message);
	}
}
