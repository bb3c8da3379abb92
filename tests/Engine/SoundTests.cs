/*
 * Checks the sound layer against in-memory fakes. Cue records what is done to it, and Banks stands
 * in for the audio backend, handing out cues only for names it was given as Bank/cue. SoundNames
 * turns a list or a dictionary into a lookup from sound name to bank and cue, and it rejects
 * malformed entries. SoundSystem uses that lookup and the backend to play cues and set category
 * volumes. It keeps music apart from pause and stop, and it drives a music focus variable from
 * player positions. A last test opens XACT audio from a temporary content folder that has no .xgs
 * settings file.
 */
using System.Numerics;
using TelreLin.Content;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Audio;
using Xunit;

namespace TelreLin.Tests.Engine;

public class SoundTests
{
    /// <summary>A cue that keeps what was done to it.</summary>
    sealed class Cue(string name) : ISoundCue
    {
        public string Name { get; } = name;
        public bool IsPlaying { get; private set; }
        public bool IsPaused { get; private set; }
        public bool IsStopping => false;
        public bool IsStopped { get; set; }
        public Dictionary<string, float> Variables { get; } = [];
        public SoundPlace? At { get; private set; }
        public void Play() => IsPlaying = true;
        public void Pause() => IsPaused = true;
        public void Resume() => IsPaused = false;
        public void Stop(bool immediate) => IsStopped = true;
        public void SetVariable(string name, float value) => Variables[name] = value;
        public void Apply3D(SoundPlace listener, SoundPlace emitter) => At = emitter;
    }

    /// <summary>Banks holding the cues named, as <c>Bank/cue</c>.</summary>
    sealed class Banks(params string[] held) : IAudioBackend
    {
        /// <summary>
        /// Each cue handed out is kept here in creation order. This lets tests reach cues that
        /// SoundSystem made itself, such as music, by index.
        /// </summary>
        public List<Cue> Made { get; } = [];
        public Dictionary<string, float> Globals { get; } = [];
        public Dictionary<string, float> Volumes { get; } = [];
        /// <summary>
        /// A bank counts as loaded when any held entry starts with the bank name and a slash. The
        /// ordinal comparison makes this check case-sensitive.
        /// </summary>
        public bool IsLoaded(SoundBanks bank) => held.Any(h => h.StartsWith(bank + "/", StringComparison.Ordinal));
        public ISoundCue? GetCue(SoundBanks bank, string name)
        {
            // Only an exact Bank/cue match makes a cue. Any other name returns null and adds
            // nothing to Made.
            if (!held.Contains(bank + "/" + name)) return null;
            var cue = new Cue(name);
            Made.Add(cue);
            return cue;
        }
        public void SetGlobal(string name, float value) => Globals[name] = value;
        public void SetVolume(string category, float volume) => Volumes[category] = volume;
        public void Update() { }
        public void Dispose() { }
    }

    [Fact]
    public void SoundNameResolvesToItsBankAndCue()
    {
        var names = SoundNames.From(new[] { "Life/spell_fire", "GUI/ui_menu_select" });
        // Lookup ignores case, so SPELL_FIRE finds the entry listed as spell_fire. A name not in
        // the list is not found.
        Assert.True(names.TryFind("SPELL_FIRE", out var sound));
        Assert.Equal((SoundBanks.Life, "spell_fire"), sound);
        Assert.False(names.TryFind("spell_cold", out _));

        var banks = new Banks("Life/spell_fire");
        using var sounds = new SoundSystem(banks, names);
        // Asked for under another bank, the cue is played from the bank the list puts it in.
        var at = SoundPlace.At(new Vector3(3, 0, 4), Vector3.UnitX);
        // Misc is passed, yet the cue comes from Life. The ("Magnitude", 2) pair arrives as a cue
        // variable, and the place arrives as the emitter given to Apply3D.
        var cue = (Cue?)sounds.Play(SoundBanks.Misc, "spell_fire", at, ("Magnitude", 2));
        Assert.NotNull(cue);
        Assert.True(cue.IsPlaying);
        Assert.Equal(2f, cue.Variables["Magnitude"]);
        Assert.Equal(at, cue.At);
        // spell_cold is neither in the list nor in the banks, so no cue is made.
        Assert.Null(sounds.Play(SoundBanks.Life, "spell_cold"));

        // A dictionary names its sounds itself, or gives each cue its bank.
        var named = SoundNames.From(new Dictionary<string, object?>
        {
            ["fireball"] = "Life/spell_fire", ["ui_click"] = "GUI", ["misc_gib"] = (int)(SoundBanks.Misc | SoundBanks.Foley),
        });
        // A value with a slash gives both bank and cue, and a bare bank name uses the key as the
        // cue. An integer is read as bank flags, here Misc combined with Foley.
        Assert.True(named.TryFind("fireball", out sound));
        Assert.Equal((SoundBanks.Life, "spell_fire"), sound);
        Assert.True(named.TryFind("ui_click", out sound));
        Assert.Equal((SoundBanks.GUI, "ui_click"), sound);
        Assert.True(named.TryFind("misc_gib", out sound));
        Assert.Equal((SoundBanks.Misc | SoundBanks.Foley, "misc_gib"), sound);
    }

    [Theory]
    [InlineData("Nowhere/cue")]
    [InlineData("Life/")]
    [InlineData("spell_fire")]
    [InlineData("3/spell_fire")]
    public void SoundListEntryWithoutBankAndCueIsRejected(string entry)
    {
        // Each entry fails in a different way: an unknown bank, an empty cue, no slash at all, and
        // a number where a bank name belongs.
        Assert.Throws<InvalidDataException>(() => SoundNames.From(new[] { entry }));
    }

    [Fact]
    public void SoundListOfAnotherKindIsRejected()
    {
        // A plain number is not a list. In a dictionary, 1 << 20 is refused as bank flags, and a
        // float value is not an accepted kind.
        Assert.Throws<InvalidDataException>(() => SoundNames.From(42));
        Assert.Throws<InvalidDataException>(() => SoundNames.From(new Dictionary<string, object?> { ["x"] = 1 << 20 }));
        Assert.Throws<InvalidDataException>(() => SoundNames.From(new Dictionary<string, object?> { ["x"] = 2.5f }));
    }

    [Fact]
    public void MusicOutlastsStopAllAndPauses()
    {
        var banks = new Banks("Music/menu", "Music/battle", "GUI/click");
        using var sounds = new SoundSystem(banks, SoundNames.From(Array.Empty<string>()));
        // Volumes reach the backend as fractions, here 7 becoming 0.7 for music and 10 becoming 1
        // for sound.
        sounds.SetVolumes(7, 10);
        Assert.Equal(0.7f, banks.Volumes[SoundSystem.MusicCategory], 5);
        Assert.Equal(1f, banks.Volumes[SoundSystem.SoundCategory], 5);

        sounds.PlayMusic(SoundBanks.Music, "menu");
        // PlayMusic does not return its cue, so the cue is taken from the first one the backend
        // made.
        var menu = banks.Made[0];
        var click = (Cue)sounds.Play(SoundBanks.GUI, "click")!;
        // PauseAll and ResumeAll act on the click but pass over the playing music.
        sounds.PauseAll();
        Assert.True(click.IsPaused);
        Assert.False(menu.IsPaused);
        sounds.ResumeAll();
        Assert.False(click.IsPaused);

        // StopAll stops the sound cue but leaves the music playing.
        sounds.StopAll(true);
        Assert.True(click.IsStopped);
        Assert.False(menu.IsStopped);
        // The same music asked for again goes on; another takes its place.
        sounds.PlayMusic(SoundBanks.Music, "MENU");
        // MENU in another case matches the current music, so no cue is made and the count stays at
        // two: menu and click.
        Assert.Equal(2, banks.Made.Count);
        sounds.PlayMusic(SoundBanks.Music, "battle");
        // A different music cue stops the old one. The new cue is the last one made, and it is
        // playing.
        Assert.True(menu.IsStopped);
        Assert.Equal("battle", banks.Made[^1].Name);
        Assert.True(banks.Made[^1].IsPlaying);
    }

    [Fact]
    public void MusicFocusFollowsTheNearestPlayer()
    {
        var banks = new Banks("Music/battle");
        using var sounds = new SoundSystem(banks, SoundNames.From(Array.Empty<string>()));
        sounds.PlayMusic(SoundBanks.Music, "battle");
        var music = banks.Made[0];
        // The focus point is the origin, with full focus within 10 units and the point cleared
        // beyond 30.
        sounds.FocusMusic(Vector3.Zero, 10, 30);

        // The nearest player, at 20, lies halfway between 10 and 30 and gives 0.5. The player at
        // 50 plays no part because it is farther away.
        sounds.Update(0.1f, [new Vector3(20, 0, 0), new Vector3(50, 0, 0)]);
        Assert.Equal(0.5f, music.Variables[SoundSystem.FocusVariable], 5);
        // At 5, inside the 10-unit radius, focus is full.
        sounds.Update(0.1f, [new Vector3(5, 0, 0)]);
        Assert.Equal(1f, music.Variables[SoundSystem.FocusVariable], 5);
        // Beyond ClearTo the point is forgotten: coming back does not focus the music again.
        sounds.Update(0.1f, [new Vector3(31, 0, 0)]);
        Assert.Equal(0f, music.Variables[SoundSystem.FocusVariable]);
        // The point was dropped when the player moved to 31, so returning to 5 leaves focus at
        // zero.
        sounds.Update(0.1f, [new Vector3(5, 0, 0)]);
        Assert.Equal(0f, music.Variables[SoundSystem.FocusVariable]);
    }

    [Fact]
    public void ContentWithoutXactSettingsHasNoSound()
    {
        // A throwaway content root whose Audio folder holds only a sound bank file.
        string root = Directory.CreateTempSubdirectory("telrelin-audio").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "Audio"));
            File.WriteAllBytes(Path.Combine(root, "Audio", "Music.xsb"), [1, 2, 3]);
            // Open reports failure by returning null rather than throwing, and the reason names
            // the missing .xgs file.
            Assert.Null(XactAudio.Open(new ContentFileSystem(root), "eng", out string reason));
            Assert.Contains(".xgs", reason);
        }
        finally
        {
            // The recursive delete in finally removes the folder even when an assertion fails.
            Directory.Delete(root, true);
        }
    }
}
