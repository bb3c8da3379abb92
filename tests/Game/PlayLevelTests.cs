using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Localization;
using TelreLin.Content.Magicka;
using TelreLin.Content.PolygonHead;
using TelreLin.Content.Xnb;
using TelreLin.Engine;
using TelreLin.Engine.Audio;
using TelreLin.Engine.Dialogs;
using TelreLin.Engine.Hud;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Scripting;
using TelreLin.Engine.Text;
using TelreLin.Engine.Threading;
using TelreLin.Game.Play;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Animation.Actions;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using Xunit;
using Buffs = TelreLin.Gameplay.Buffs;
using Numerics = System.Numerics;

namespace TelreLin.Tests.Game;

/// <summary>
/// A level played as <see cref="PlayGame"/> plays it: its files read from a content folder the test writes, ticked by
/// <see cref="PlaySimulation"/> with the input a window would hand it.
/// </summary>
public sealed class PlayLevelTests : IDisposable
{
    /// <summary>The wizard with a staff in his staff hand, which casting at something needs.</summary>
    static readonly CharacterTemplate Wizard = new("wizard", Factions.Wizard, 1000f, 1.5f, 0.5f, 80f, 4f, 10f, ResistanceTable.Neutral,
        Equipment: [new EquipmentTemplate(Character.StaffSlot, "hand", default, new ItemTemplate("staff", WeaponClass.Staff))]);
    static readonly CharacterTemplate Goblin = Wizard with { Id = "goblin", Factions = Factions.Evil, Equipment = null };

    /// <summary>The wizard's clips as his animation file would name them: his idle hums in Gameplay's characters bank;
    /// the force spray's clip casts the spell as it starts.</summary>
    static readonly CharacterAnimations Clips = new([new AnimationSet([
        Clip("idle", new PlaySound(0f, 1f, "wizard_hum", SoundBank.Characters)), Clip("move_walk"), Clip("cast_force_spray", new CastSpell(0f, 1f, null))])]);

    static CharacterAnimation Clip(string name, params AnimationAction[] actions) =>
        new(name, new AnimationClip(name, 0.5f), 1f, 0.05f, true, actions);

    /// <summary>Where the level's start locator puts the first player.</summary>
    static readonly Vector3 Start = new(10f, 0f, 5f);

    static readonly Point Screen = new(1280, 720);

    readonly string folder = Directory.CreateTempSubdirectory("telrelin-play-").FullName;
    readonly Host host = new();
    LevelPlay play;
    PlaySimulation simulation;

    public PlayLevelTests() => Open("");

    /// <summary>Writes the level with <paramref name="script"/> in its scene and opens it to play, with
    /// <paramref name="dialogs"/> if given.</summary>
    void Open(string script, LevelDialogs? dialogs = null)
    {
        // The level and its scene as the game's files hold them: the level starts its players at the "start" area.
        Write("Levels/trial.lvl", "<Level><Name>trial</Name><Description>d</Description><Loading>l</Loading>" +
            "<Start scene=\"hall\" area=\"start\"/><Scenes><Scene>Scenes/hall.xml</Scene></Scenes></Level>");
        Write("Levels/Scenes/hall.xml", $"<Scene><Model>../../Models/hall</Model>{script}</Scene>");

        ContentFileSystem files = new(folder);
        string path = PlayGame.FindLevel(files, "trial")!;
        LevelDefinition level = LevelReader.Read(new MemoryStream(files.ReadAllBytes(path)), path);
        play = new LevelPlay(level, new HallContent(new ContentLevel(files, new ContentLoader(files, XnbReaderRegistry.Magicka))),
            new LevelServices(), (Wizard, Clips), dialogs: dialogs);
        simulation = new PlaySimulation(host, play);
    }

    public void Dispose()
    {
        play.Dispose();
        Directory.Delete(folder, recursive: true);
    }

    void Write(string path, string text)
    {
        string full = Path.Combine(folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    /// <summary>The scenes read from the files; the hall's model, a floor and the start locator, made here.</summary>
    sealed class HallContent(ILevelContent files) : ILevelContent
    {
        public SceneDefinition Scene(string path) => files.Scene(path);

        public LevelModelContent Model(string asset)
        {
            Assert.Equal("Models/hall", asset, ignoreCase: true);
            Vector3[] corners = [new(-100, 0, -100), new(100, 0, -100), new(100, 0, 100), new(-100, 0, 100)];
            CollisionMeshContent floor = new(corners, [new(0, 2, 1), new(0, 3, 2)]);
            // The same two triangles to walk on, each the other's neighbour across the diagonal.
            NavMeshContent walks = new(corners, [new(0, 2, 1, 1, null, null, 1, 1, 1, default), new(0, 3, 2, null, null, 0, 1, 1, 1, default)]);
            return new LevelModelContent(null!, [], [], [], [], [], [], [floor], null!, [],
                [new LocatorContent("start0", Matrix.CreateTranslation(Start), 1f)], walks);
        }
    }

    /// <summary>The window's side of the game: the input it read last.</summary>
    sealed class Host : IGameHost
    {
        public LatestValue<InputState> Input { get; } = new(default);

        public bool ExitRequested { get; private set; }

        public void RequestExit() => ExitRequested = true;
    }

    /// <summary>Sound banks that hold no cue and keep each one asked for, with the bank it was asked in.</summary>
    sealed class AskedBanks : IAudioBackend
    {
        public List<(SoundBanks Bank, string Cue)> Asked { get; } = [];
        public bool IsLoaded(SoundBanks bank) => false;
        public ISoundCue? GetCue(SoundBanks bank, string name)
        {
            Asked.Add((bank, name));
            return null;
        }
        public void SetGlobal(string name, float value) { }
        public void SetVolume(string category, float volume) { }
        public void Update() { }
        public void Dispose() { }
    }

    /// <summary>Ticks the level <paramref name="ticks"/> times with the keys and mouse buttons given held, the mouse at
    /// <paramref name="mouse"/>.</summary>
    void Hold(int ticks, Point mouse, bool move = false, bool cast = false, params Keys[] keys)
    {
        ButtonState Button(bool down) => down ? ButtonState.Pressed : ButtonState.Released;
        host.Input.Value = new InputState(true, new KeyboardState(keys),
            new MouseState(mouse.X, mouse.Y, 0, Button(move), ButtonState.Released, Button(cast), ButtonState.Released, ButtonState.Released),
            default, Screen);
        for (int i = 0; i < ticks; i++)
            simulation.Tick(1d / 60d);
    }

    /// <summary>The screen point that looks down on <paramref name="at"/>, found from the level's own cursor.</summary>
    Point Over(Numerics.Vector3 at)
    {
        (float best, Point found) = (float.MaxValue, default);
        for (int x = 0; x < Screen.X; x += 8)
        for (int y = 0; y < Screen.Y; y += 8)
        {
            Numerics.Vector3 ground = LevelPlay.Cursor(play.Camera, x, y, Screen, at.Y).Ground;
            float distance = Numerics.Vector3.Distance(ground, at);
            if (distance < best)
                (best, found) = (distance, new Point(x, y));
        }
        return found;
    }

    [Fact]
    public void TheAvatarStartsAtTheLevelsStartAndWalksWhereTheMouseHolds()
    {
        Hold(1, new Point(640, 360));

        Assert.Null(simulation.Error);
        Character avatar = play.Player.Avatar;
        Assert.Equal("hall", play.Scene.Definition.Name);
        Assert.Same(avatar, Assert.Single(play.World.Entities.Entities.OfType<Character>()));
        Assert.InRange(Numerics.Vector3.Distance(avatar.Position with { Y = 0 }, new(Start.X, 0, Start.Z)), 0f, 0.1f);

        Point east = Over(avatar.Position + new Numerics.Vector3(8f, 0f, 0f));
        Hold(1, east);
        Hold(30, east, move: true);

        Assert.True(avatar.Position.X > Start.X + 1f, $"the avatar stayed at {avatar.Position}");
        Assert.InRange(avatar.Position.Z, Start.Z - 1f, Start.Z + 1f);
    }

    [Fact]
    public void FireQueuedAndCastWithTheMouseBurnsTheGoblinItIsAimedAt()
    {
        Hold(1, new Point(640, 360));
        Character avatar = play.Player.Avatar;
        Character goblin = new(Goblin, play.World.Physics, avatar.Position + new Numerics.Vector3(3f, 0f, 0f), 1, new Random(1));
        play.World.Entities.Add(goblin);
        Point aim = Over(goblin.Position);

        // F queues fire, once for each press an eighth of a second apart; then the cast is held on the goblin.
        Hold(1, aim);
        Hold(1, aim, keys: Keys.F);
        Hold(10, aim);
        Hold(1, aim, keys: Keys.F);
        Assert.Equal(2, avatar.SpellQueue.Count);
        Hold(40, aim, cast: true);

        Assert.True(goblin.HitPoints < goblin.MaxHitPoints, "the goblin was not hurt");
        Assert.Equal(avatar.MaxHitPoints, avatar.HitPoints);
    }

    [Fact]
    public void TitleCardFadesByItsTimesInTheHudAndAFlashWhitensTheScreen()
    {
        play.Dispose();
        Open("""
            <Trigger id="banner"><Then>
              <displayTitleInLevel title="#hall" subTitle="#hall_sub" fadeIn="1" displayTime="1" fadeOut="1" alignment="left"/>
              <flash time="0.5"/>
            </Then></Trigger>
            """, new LevelDialogs(DialogCollection.Of([]),
                StringTable.Create([new LocEntry("#hall", "The Hall"), new LocEntry("#hall_sub", "of blank walls")]),
                new BitmapFont(new BitmapFontContent(10, 8, new Rune('a'), default,
                    [new GlyphContent(new Rune('a'), 0, 0, 4, 8, 5, 0, false)], []), 0)));
        PlayFrame frame = new();
        TitlePicture? Shown(int ticks)
        {
            Hold(ticks, new Point(640, 360));
            simulation.WriteFrame(frame, default);
            return frame.Gui.Title;
        }

        // A quarter second in: the card a quarter shown, from the level's strings, and the flash half faded.
        TitlePicture card = Assert.NotNull(Shown(16));
        Assert.Equal(("The Hall", "of blank walls", 'l', false), (card.Title, card.SubTitle, card.Alignment, card.Boss));
        Assert.InRange(card.Alpha, 0.2f, 0.3f);
        Assert.Equal(new Numerics.Vector4(1, 1, 1, 1), frame.Cover?.Color);
        Assert.InRange(frame.Cover?.Amount ?? 0, 0.4f, 0.6f);

        // Standing whole at 1.5 s with the flash gone; a quarter shown again at 2.75 s; gone after 3 s.
        Assert.Equal(1f, Shown(75)?.Alpha);
        Assert.Equal(0f, frame.Cover?.Amount ?? 0);
        Assert.InRange(Shown(75)?.Alpha ?? 0, 0.2f, 0.3f);
        Assert.Null(Shown(30));
    }

    [Fact]
    public void AClipsSoundInGameplaysCharactersBankIsLookedUpInTheCharactersBank()
    {
        var banks = new AskedBanks();
        play.Hear(new SoundSystem(banks, SoundNames.From(Array.Empty<string>())));
        Hold(2, new Point(640, 360));

        Assert.Contains((SoundBanks.Characters, "wizard_hum"), banks.Asked);
    }

    [Fact]
    public void ALevelNamedByItsFullPathIsThatFileAndNotASameNamedOneInAFolderListedFirst()
    {
        Write("Levels/Act1/trial.lvl", "<Level/>");

        Assert.Equal("Levels/trial.lvl", PlayGame.FindLevel(new ContentFileSystem(folder), "Levels/trial.lvl"));
        Assert.Equal("Levels/trial.lvl", PlayGame.FindLevel(new ContentFileSystem(folder), "Levels/trial"));
    }

    [Fact]
    public void AStoppedSongIsNotStartedAgainWhenTheCheckpointIsRestored()
    {
        var banks = new AskedBanks();
        play.Hear(new SoundSystem(banks, SoundNames.From(Array.Empty<string>())));
        play.Sound.Take(new PlayMusicRequest(SoundBanks.Music, "theme", null));
        play.Sound.Take(new StopMusicRequest());
        banks.Asked.Clear();

        play.Sound.Restore(play.Sound.Save());

        Assert.DoesNotContain((SoundBanks.Music, "theme"), banks.Asked);
    }

    const string ChatDialogs = """
        <Dialogs><Dialog id="chat">
          <Interact count="1"><message><Line ttl="3">#hi</Line></message></Interact>
          <Interact count="1"><message><Line ttl="3">#bye</Line></message></Interact>
        </Dialog></Dialogs>
        """;

    [Fact]
    public void AMessageThatNamesNoCharacterIsSpokenByTheOwnerTalkedTo()
    {
        var (goblin, key) = Chat();
        play.Dialogs.Talk(goblin, play.Player);

        SpeechBox box = Assert.Single(play.Dialogs.Boxes, b => b.IsVisible);
        Assert.Same(goblin, box.Anchor.Owner);

        // Held past the box's holdoff and shown whole, a fresh press of the space bar lets the message go.
        Hold(30, new Point(640, 360));
        Hold(1, new Point(640, 360), keys: Keys.Space);
        Assert.Null(simulation.Error);
        Assert.True(play.Dialogs.IsDone(key, 0));
    }

    [Fact]
    public void ADialogBegunAfterTheCheckpointStartsItsCountOverWhenRestored()
    {
        var (goblin, key) = Chat();
        object saved = play.Dialogs.Save();
        play.Dialogs.Start(key, new DialogAnchor(goblin), play.Player);
        play.Dialogs.End(key, finished: true);

        play.Dialogs.Restore(saved);
        play.Dialogs.Start(key, new DialogAnchor(goblin), play.Player);
        play.Dialogs.End(key, finished: true);

        Assert.True(play.Dialogs.IsDone(key, 0));
        Assert.False(play.Dialogs.IsDone(key, 1));
    }

    (Character Goblin, int Key) Chat()
    {
        play.Dispose();
        var dialogs = DialogCollection.Of(DialogReader.Read(new MemoryStream(Encoding.UTF8.GetBytes(ChatDialogs))));
        Open("", new LevelDialogs(dialogs, StringTable.Create([new LocEntry("#hi", "Hi"), new LocEntry("#bye", "Bye")]),
            new BitmapFont(new BitmapFontContent(10, 8, new Rune('a'), default,
                [new GlyphContent(new Rune('a'), 0, 0, 4, 8, 5, 0, false)], []), 0)));
        Hold(1, new Point(640, 360));
        Character goblin = new(Goblin, play.World.Physics, play.Player.Avatar.Position + new Numerics.Vector3(2f, 0f, 0f), 1, new Random(1));
        play.World.Entities.Add(goblin);
        Assert.True(dialogs.TryGet("chat", out DialogDefinition chat));
        goblin.Dialog = chat!.Key;
        return (goblin, chat.Key);
    }

    [Fact]
    public void EachBuffBarStacksBelowTheLastUnderTheWearersOwnBar()
    {
        Hold(1, new Point(640, 360));
        Character avatar = play.Player.Avatar;
        avatar.AddSelfCastAura(new Buffs.BoostAura(Buffs.AuraTarget.Friendly, 10f, 1f, 1f));
        avatar.AddSelfCastAura(new Buffs.BoostAura(Buffs.AuraTarget.Friendly, 10f, 1f, 1f));
        var bars = new List<HealthBarPicture>();

        HealthBars.Collect([avatar], HealthBarOption.Default, true, bars);

        Assert.Equal(3, bars.Count);
        Assert.All(bars, b => Assert.Equal(bars[0].At, b.At));
        Assert.Equal([0f, HealthBars.StackOffset, 2 * HealthBars.StackOffset], bars.Select(b => b.Lower));
    }
}
