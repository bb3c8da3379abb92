using System;

using System.Collections.Generic;

using TelreLin.Content;

using TelreLin.Content.Localization;

using TelreLin.Content.Magicka;

using TelreLin.Engine.Audio;

using TelreLin.Engine.Rendering;

using TelreLin.Engine.Text;

using TelreLin.Game.Install;

using TelreLin.Gameplay.Animation;

using Microsoft.Xna.Framework;

namespace TelreLin.Game.Menu;

/// <summary>The game itself, as far as the Tome's pages need it.</summary>
public interface IMenuHost
{
	StringTable Strings { get; }
	GameSettings Settings { get; }
	CampaignSaves Saves { get; }

	/// <summary>
	///	The languages the game offers, empty when none are configured.
	/// </summary>
	IReadOnlyList<string> Languages { get; }

	/// <summary>The screen's resolutions.</summary>
	IReadOnlyList<Point> Resolutions { get; }

	/// <summary>
	///	Applies an options page's settings.
	/// </summary>
	void Apply(GameSettings settings);

	/// <summary>Plays a menu cue by name.</summary>
	void Cue(string name);

	/// <summary>
	///	The cutscene each level starts with, keyed by level number.
	/// </summary>
	IReadOnlyDictionary<int, Content.Levels.MapCutscene> Cutscenes { get; }

	/// <summary>
	///	A voice cue from one of the sound banks.
	/// </summary>
	ISoundCue? Voice(SoundBanks bank, string cue);

	/// <summary>
	///	Plays the game's background music by cue name.
	/// </summary>
	void PlayMusic(string cue);

	/// <summary>
	///	Starts a campaign's level from a save slot, or resumes the saved game.
	/// </summary>
	void Play(int slot, int chapter, bool resume = false, Narration narration = null);

	/// <summary>Leaves the game.</summary>
	void Quit();

	/// <summary>A menu cue with one of its variables set (<see cref="Cue(string)"/>).</summary>
	void Cue(string name, (string Name, float Value) variable) => Cue(name);
}

/// <summary>
///	The Tome of Magicks, driving the page: which are its own named pages, how they are
///	turned, and the box that comes up over them.
/// </summary>
public sealed class TomeMenu(IMenuHost host)
{
	/// <summary>A box's rows are spaced this far apart.</summary>
	public const float BoxRow = 44f;

	/// <summary>
	/// The top of the stack is the current page.
	/// </summary>
	private readonly Stack<MenuPage> pages = [];
	private MessageBox? box;

	/// <summary>What is turning, for the picture: the page being left and the drawing of the sheets (null while nothing turns).</summary>
	private MenuPage? leaving;
	private Action<MenuPicture>? turning;

	public TomeBook? Book { get; set; }

	/// <summary>
	///	Whether a page's riffle is still in the air (<see cref="TomeBook.IsLocked"/>): the
	///	page's input is ignored until it has settled.
	/// </summary>
	public bool IsTurning => Book is TomeBook book && book.IsLocked;

	public IMenuHost Host { get; } = host ?? throw new ArgumentNullException(nameof(host));
	public MenuPage? Page => pages.Count > 0 ? pages.Peek() : null;
	public Point Screen { get; private set; }

	/// <summary>One of the game's own captions or hints, by its string-table key.</summary>
	public string Text(string key) => Host.Strings.Get(key);

	/// <summary>A menu cue by name.</summary>
	public void Cue(string name) => Host.Cue(name);

	public bool HasBox => box is not null;

	/// <summary>Comes up over the page, replacing one already up.</summary>
	public void Ask(string text, IReadOnlyList<string> options, int chosen, Action<int?> done, string font = "MenuDefault")
	{
		// The box is cleared before done runs, so done can call Ask again and its new box stays
		// up.
		box = new MessageBox(text, options, chosen, answer => { box = null; done(answer); }, font);
	}

	/// <summary>What going back from the first page does instead of asking to quit.</summary>
	public Action? Leave { get; init; }

	public string? Version { get; init; }

	public void Open(Func<TomeMenu, MenuPage?>? root = null)
	{
		pages.Clear();
		box = null;
		leaving = null;
		turning = null;
		// A root that yields null falls back to the main page.
		MenuPage entry = root?.Invoke(this) ?? new MainPage(this);
		pages.Push(entry);
		entry.Enter();
	}

	/// <summary>Closes the book under whatever it has finished with.</summary>
	public void Close()
	{
		pages.Clear();
		box = null;
		leaving = null;
		turning = null;
	}

	/// <summary>
	///	Pushes a page and turns to it.
	/// </summary>
	public void Push(MenuPage page)
	{
		ArgumentNullException.ThrowIfNull(page);
		// With no book at all the page is always pushed. A book that is not open, including one
		// still opening, refuses it.
		if (Book is { IsOpen: false }) return; // only an open book takes a page
		MenuPage? previous = Page;
		pages.Push(page);
		page.Enter();
		// The page being left is drawn on the turning sheets. The very first page has nothing to
		// show there.
		Turn(page.Pages, forward: true, front: null, sheets: previous is null ? null : previous.Draw);
	}

	/// <summary>
	///	Pushes a page without turning to it.
	/// </summary>
	public void PushInstantly(MenuPage page)
	{
		ArgumentNullException.ThrowIfNull(page);
		pages.Push(page);
		page.Enter();
	}

	/// <summary>
	///	Turns <paramref name="count"/> sheets forwards, with <paramref name="going"/> drawn
	///	on them until the riffle has settled.
	/// </summary>
	public void Riffle(int count, Action<MenuPicture> going)
	{
		ArgumentNullException.ThrowIfNull(going);
		Turn(count, forward: true, front: null, sheets: going);
	}

	/// <summary>
	///	Turns <paramref name="count"/> sheets, with <paramref name="front"/> drawn as the page
	///	being left and <paramref name="sheets"/> drawn on the turning sheets.
	/// </summary>
	private void Turn(int count, bool forward, MenuPage? front, Action<MenuPicture>? sheets)
	{
		// The previous turn's drawing is dropped even when this turn does nothing.
		leaving = null;
		turning = null;
		if (count <= 0) return;
		// The cue gets the full count, even though the riffle itself turns at most ten sheets.
		Host.Cue("ui_menu_tomepage", ("Pages", count));
		if (Book is TomeBook book)
		{
			book.Turn(forward, count);
			leaving = front;
			turning = sheets;
		}
	}

	/// <summary>
	///	Goes back a page, or leaves from the first one.
	/// </summary>
	public void Pop()
	{
		if (Book is { IsOpen: false }) return; // a shut book has no page to go back to
		// The last page is never popped. Going back from it leaves, or asks to quit.
		if (pages.Count <= 1)
		{
			if (Leave is { } leave)
				leave();
			else
				AskToQuit();
			return;
		}
		MenuPage old = pages.Pop();
		MenuPage down = pages.Peek();
		// The page underneath is re-entered before the turn, so its state is ready when it is
		// drawn on the sheets.
		down.Enter();
		Turn(old.Pages, forward: false, front: old, sheets: down.Draw);
	}

	/// <summary>Pops the page without any of <see cref="Pop"/>'s effects.</summary>
	public void PopSilently()
	{
		// Always keeps at least one page. It has no cue and no turn, and ignores whether the book
		// is open.
		if (pages.Count > 1)
		{
			pages.Pop();
			pages.Peek().Enter();
		}
	}

	/// <summary>Asks whether to leave the game.</summary>
	public void AskToQuit()
	{
		Ask(Text("#add_menu_rus_quit"), [Text("#add_menu_yes"), Text("#add_menu_no")], chosen: 0, answer =>
		{
			// Only the first option, yes, quits. Dismissing the box (null) or choosing no does
			// nothing.
			if (answer is 0) Host.Quit();
		});
	}

	public void Draw(MenuPicture picture, Point screen)
	{
		ArgumentNullException.ThrowIfNull(picture);
		Screen = screen;
		picture.ShowsPage = Page is not null;
		// While pages turn, the page being left stays drawn under the sheets.
		bool draw = picture.Book.Shown && IsTurning;
		// The page being left is shown only while the book is drawn and still locked. Otherwise
		// the current page is.
		MenuPage? shown = draw && leaving is not null ? leaving : Page;
		TomeBook? resting = Book;
		// With no book the state is null, which is not Closed, so the page is drawn. A book that
		// is opening already shows its page.
		if (resting?.State is not TomeBookState.Closed)
		{
			shown?.Draw(picture);
		}

		if (draw)
		{
			Action<MenuPicture>? paging = turning;
			if (paging is not null)
				OnSheets(picture, paging);
		}

		// The version is drawn only over a shown book and never over a cutscene.
		if (picture.Book.Shown && Version is { Length: > 0 } version && Page is not CutscenePage)
		{
			picture.ScreenTexts.Add(new MenuText("Maiandra14", version, new Vector2(16f, screen.Y - 16), TextAlignment.Left, Vector4.One, FromBottom: true));
		}

		// The box comes last so it lies over the page, the sheets and the version.
		box?.Draw(picture, screen.X, screen.Y, BoxRow);
	}

	/// <summary>
	///	Draws onto the turning sheets: every screen layer <paramref name="draw"/> adds is
	///	dropped again and the page's cover is restored afterwards.
	/// </summary>
	private static void OnSheets(MenuPicture picture, Action<MenuPicture> draw)
	{
		// Anything the sheet drawing adds beyond these counts is removed afterwards, even if it
		// throws.
		int spriteFloor = picture.ScreenSprites.Count;
		int textFloor = picture.ScreenTexts.Count;
		float cover = picture.Cover;
		picture.OnSheet = true;
		try { draw(picture); }
		finally
		{
			picture.OnSheet = false;
			picture.ScreenSprites.RemoveRange(spriteFloor, picture.ScreenSprites.Count - spriteFloor);
			picture.ScreenTexts.RemoveRange(textFloor, picture.ScreenTexts.Count - textFloor);
			picture.Cover = cover;
		}
	}

	/// <summary>
	///	The page's input and clock: opening the shut book on a click, otherwise whichever box
	///	is up over it, else the page itself (<see cref="MenuPage.Tick"/>).
	/// </summary>
	public void Update(MenuInput input, Point screen, float dt = 0f)
	{
		Screen = screen;
		// A closed or opening book swallows all input. Only a closed one is opened by a click, so
		// clicks while opening are lost.
		if (Book is { } resting && resting.IsShut)
		{
			// Only a closed book is opened by a click; none of the page's input exists until it is open.
			if (resting.State is TomeBookState.Closed && (input.Accept || input.Click))
				resting.AskToOpen();
			return;
		}
		// Pages in the air take the page's choices away.
		if (IsTurning)
		{
			// Only these three are cleared. Pointer and click input still reach the page.
			input.Accept = false;
			input.Back = false;
			input.Delete = false;
		}
		else
		{
			// Once the turn has settled, its leftover drawing is forgotten.
			leaving = null;
			turning = null;
		}
		if (box is { } open)
		{
			// An open box takes all input. The page beneath is neither updated nor ticked.
			open.Update(input, screen.X, screen.Y, BoxRow, Cue);
			return;
		}
		MenuPage? page = Page;
		if (page is not null)
		{
			page.Update(input);
			// Only ticks the page if it is still the one on top.
			if (ReferenceEquals(page, Page))
				page.Tick(dt);
		}
	}
}

/// <summary>
///	The queued page flips over the Tome's book.
/// </summary>
/// <remarks>
///	Sheets are begun one after the other, and <see cref="IsOver"/> is false until the last
///	sheet has settled.
/// </remarks>
public sealed class TomeRiffle
{
	/// <summary>The stack's height.</summary>
	public const int Sheets = 10;

	/// <summary>The flip's speed.</summary>
	public const float Speed = 2f;

	/// <summary>
	///	The time between two sheets being begun.
	/// </summary>
	public const float Step = 0.0625f;

	/// <summary>
	///	How far past its own moment a sheet is begun.
	/// </summary>
	public const float Late = 0.01f;

	/// <summary>
	/// Read only after Start, because Update returns early while IsOver starts true.
	/// </summary>
	private AnimationClip clip = null!;
	private int count, waiting;

	/// <summary>Seconds until the next sheet is begun.</summary>
	private float timer;

	/// <summary>
	///	One clock per sheet, each idling on its first frame until its own turn comes.
	/// </summary>
	private readonly AnimationClock[] clocks = new AnimationClock[Sheets];

	/// <summary>True while nothing is turning.</summary>
	public bool IsOver { get; private set; } = true;

	public TomeRiffle()
	{
		for (int sheet = 0; sheet < Sheets; sheet++)
			clocks[sheet] = new AnimationClock { ClipSpeed = Speed };
	}

	/// <summary>
	///	How many sheets the current riffle is turning (0 when none is).
	/// </summary>
	public int Count => IsOver ? 0 : count;

	/// <summary>Every sheet's clock.</summary>
	public AnimationClock this[int sheet] => clocks[sheet];

	/// <summary>
	///	Turns <paramref name="pages"/> sheets (0 turns none: <see cref="IsOver"/> right away).
	/// </summary>
	public void Start(AnimationClip clip, int pages)
	{
		ArgumentNullException.ThrowIfNull(clip);
		this.clip = clip;
		// Requests outside 0 to 10 are clamped, so a negative count turns nothing.
		count = Math.Clamp(pages, 0, Sheets);
		waiting = count;
		timer = 0f;
		// Starting every sheet here means none reports finished until it has really been played.
		for (int sheet = 0; sheet < count; sheet++)
			clocks[sheet].Start(clip, loop: false);
		IsOver = count == 0;
	}

	public void Update(float dt)
	{
		if (IsOver || !(dt >= 0f) || !float.IsFinite(dt))
			return;

		int begun = waiting;
		timer -= dt;
		// The timer starts at 0, so the first update begins a sheet at once. A long step can begin
		// several: with dt 0.15, three sheets start, advanced 0.16, 0.0975 and 0.035 s. Sheets
		// begin from the highest index down.
		while (timer <= 0f && waiting > 0)
		{
			// One sheet begun, borrowing how far past its own moment it is already.
			AnimationClock sheet = clocks[--waiting];
			sheet.Start(clip, loop: false);
			sheet.Update(-timer + Late);
			timer += Step;
		}
		// No gap is carried over once every sheet has begun.
		if (waiting is 0) timer = 0f;

		bool settled = true;
		for (int sheet = 0; sheet < count; sheet++)
		{
			if (sheet >= begun && clocks[sheet].IsPlaying)
				clocks[sheet].Update(dt);
			settled &= clocks[sheet].HasFinished;
		}
		// The non-short-circuit & is harmless here because both operands are plain booleans.
		IsOver = waiting is 0 & settled;
	}
}
