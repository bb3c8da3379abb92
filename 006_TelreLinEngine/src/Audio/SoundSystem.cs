using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;

namespace TelreLin.Engine.Audio;

/// <summary>
/// The game's sound: plays cues of the sound banks by name (placed in the world or
/// not), keeps one piece of music going, follows the listener, and sets the volumes,
/// the room's reverb, the threat and the music's focus on the backend's globals.
/// </summary>
/// <remarks>
/// It keeps the cues it handed out until they end, so that they can all be paused,
/// resumed or stopped at once. It is used from one thread (the simulation's).
/// </remarks>
public sealed class SoundSystem : IDisposable
{
    /// <summary>The category of the music, as the sound designer's settings name it.</summary>
    public const string MusicCategory = "Music";

    /// <summary>The category every other sound is in.</summary>
    public const string SoundCategory = "Default";

    /// <summary>The settings count a volume in this many steps, from silent to full.</summary>
    public const float VolumeSteps = 10f;

    /// <summary>The cue variable the music's focus is given in, 0 (none) to 1.</summary>
    public const string FocusVariable = "Focus";

    /// <summary>The global variables the room, its reverb mix and the threat are given in.</summary>
    public const string RoomVariable = "RoomType", ReverbVariable = "ReverbMix", ThreatVariable = "Threat";

    /// <summary>How long a reverb takes to fade out once the level lets go of the room, in seconds.</summary>
    public const float ReverbFadeTime = 1f;

    private readonly IAudioBackend audio;
    private readonly SoundNames names;
    private readonly List<ISoundCue> cues = [];
    private readonly List<ISoundCue> paused = [];
    private ISoundCue? music;
    private (SoundBanks Bank, string Cue)? musicName;
    private (Vector3 At, float Radius, float ClearTo)? focus;
    private float reverb;
    private bool fadingReverb;
    private bool disposed;

    /// <summary>
    /// Sound through <paramref name="audio"/>, whose cues <paramref name="names"/> also finds
    /// when a caller names a cue under another bank than its own.
    /// </summary>
    public SoundSystem(IAudioBackend audio, SoundNames names)
    {
        this.audio = audio ?? throw new ArgumentNullException(nameof(audio));
        this.names = names ?? throw new ArgumentNullException(nameof(names));
    }

    /// <summary>Where sounds are heard from: the camera's ground point, facing into the screen.</summary>
    public SoundPlace Listener { get; private set; } = SoundPlace.At(Vector3.Zero, -Vector3.UnitZ);

    /// <summary>Whether anything is after the players; the music hears it through the threat global.</summary>
    public bool Threat { get; set; }

    /// <summary>Moves the listener to <paramref name="position"/>.</summary>
    public void Listen(Vector3 position) => Listener = SoundPlace.At(position, -Vector3.UnitZ);

    /// <summary>
    /// Sets the music's and the other sounds' volumes, each in <see cref="VolumeSteps"/> steps from 0.
    /// </summary>
    public void SetVolumes(float music, float sound)
    {
        audio.SetVolume(MusicCategory, Math.Clamp(music / VolumeSteps, 0f, 1f));
        audio.SetVolume(SoundCategory, Math.Clamp(sound / VolumeSteps, 0f, 1f));
    }

    /// <summary>
    /// A new cue, prepared but not started, with <paramref name="variables"/> set; null when no
    /// bank holds it. A cue not in <paramref name="bank"/> is looked for where the sound list puts it.
    /// </summary>
    public ISoundCue? Get(SoundBanks bank, string cue, params (string Name, float Value)[] variables)
    {
        ArgumentNullException.ThrowIfNull(cue);
        if (disposed)
        {
            return null;
        }

        ISoundCue? made = audio.GetCue(bank, cue);
        if (made is null && names.TryFind(cue, out var listed) && listed != (bank, cue))
        {
            made = audio.GetCue(listed.Bank, listed.Cue);
        }

        if (made is null)
        {
            return null;
        }

        foreach ((string name, float value) in variables)
        {
            made.SetVariable(name, value);
        }

        cues.Add(made);
        return made;
    }

    /// <summary>
    /// Plays a cue, from <paramref name="place"/> when given (else heard alike everywhere), with
    /// <paramref name="variables"/> set first; null when no bank holds it.
    /// </summary>
    public ISoundCue? Play(SoundBanks bank, string cue, SoundPlace? place = null, params (string Name, float Value)[] variables)
    {
        ISoundCue? made = Get(bank, cue, variables);
        if (made is null)
        {
            return null;
        }

        if (place is { } at)
        {
            // Placed before it starts, so its first moment already comes from there.
            made.Apply3D(Listener, at);
        }

        made.Play();
        return made;
    }

    /// <summary>Moves a playing cue to <paramref name="place"/>, as heard from the listener.</summary>
    public void Place(ISoundCue cue, SoundPlace place)
    {
        ArgumentNullException.ThrowIfNull(cue);
        if (!cue.IsStopped)
        {
            cue.Apply3D(Listener, place);
        }
    }

    /// <summary>
    /// Plays <paramref name="cue"/> as the music, in place of the music before (which is let go
    /// through its release); the same music already playing goes on. <paramref name="focusValue"/>,
    /// when given, is its focus to begin with.
    /// </summary>
    public void PlayMusic(SoundBanks bank, string cue, float? focusValue = null)
    {
        ArgumentNullException.ThrowIfNull(cue);
        bool same = musicName is { } playing && playing.Bank == bank
            && string.Equals(playing.Cue, cue, StringComparison.OrdinalIgnoreCase);
        if (!same || music is not { IsStopped: false, IsStopping: false })
        {
            StopMusic();
            music = Get(bank, cue);
            // The music is the system's own: StopAll and PauseAll leave it alone.
            if (music is not null)
            {
                cues.Remove(music);
                music.Play();
                musicName = (bank, cue);
            }
        }

        if (focusValue is { } value)
        {
            music?.SetVariable(FocusVariable, value);
        }
    }

    /// <summary>Lets the music go through its release, and forgets its focus point.</summary>
    public void StopMusic()
    {
        music?.Stop(false);
        music = null;
        musicName = null;
        focus = null;
    }

    /// <summary>
    /// Draws the music toward <paramref name="at"/>: full focus while a player is within
    /// <paramref name="radius"/>, less further out, and the point forgotten once every player is
    /// beyond <paramref name="clearTo"/>.
    /// </summary>
    public void FocusMusic(Vector3 at, float radius, float clearTo) => focus = (at, radius, clearTo);

    /// <summary>Forgets the music's focus point; the music loses its focus.</summary>
    public void ClearMusicFocus()
    {
        focus = null;
        music?.SetVariable(FocusVariable, 0f);
    }

    /// <summary>The room the player is in now, and how much of its reverb is mixed in (0 to 1).</summary>
    public void SetRoom(RoomType room, float mix)
    {
        fadingReverb = false;
        reverb = Math.Clamp(mix, 0f, 1f);
        audio.SetGlobal(RoomVariable, (float)room);
        audio.SetGlobal(ReverbVariable, reverb);
    }

    /// <summary>Lets the room's reverb fade out over <see cref="ReverbFadeTime"/>.</summary>
    public void FadeReverb() => fadingReverb = true;

    /// <summary>Stops every sound but the music: at once when <paramref name="immediate"/>.</summary>
    public void StopAll(bool immediate)
    {
        foreach (ISoundCue cue in cues)
        {
            cue.Stop(immediate);
        }

        cues.Clear();
        paused.Clear();
    }

    /// <summary>Holds every playing sound but the music, until <see cref="ResumeAll"/>.</summary>
    public void PauseAll()
    {
        foreach (ISoundCue cue in cues.Where(c => c is { IsPlaying: true, IsPaused: false, IsStopped: false }))
        {
            cue.Pause();
            paused.Add(cue);
        }
    }

    /// <summary>Lets go on what <see cref="PauseAll"/> held; sounds paused otherwise stay paused.</summary>
    public void ResumeAll()
    {
        foreach (ISoundCue cue in paused)
        {
            cue.Resume();
        }

        paused.Clear();
    }

    /// <summary>
    /// One tick of <paramref name="dt"/> seconds: the backend's work, the ended cues let go, the
    /// reverb's fade, the threat, and the music's focus from where the <paramref name="players"/> are.
    /// </summary>
    public void Update(float dt, IEnumerable<Vector3> players)
    {
        ArgumentNullException.ThrowIfNull(players);
        if (disposed)
        {
            return;
        }

        audio.Update();
        cues.RemoveAll(c => c.IsStopped);
        if (music is { IsStopped: true })
        {
            music = null;
            musicName = null;
        }

        if (fadingReverb && reverb > 0f)
        {
            reverb = Math.Max(0f, reverb - Math.Max(0f, dt) / ReverbFadeTime);
            audio.SetGlobal(ReverbVariable, reverb);
        }

        audio.SetGlobal(ThreatVariable, Threat ? 1f : 0f);
        if (focus is { } point && music is not null)
        {
            // The nearest player decides; with none the focus holds where it was.
            float nearest = players.Select(p => Vector3.Distance(p, point.At)).DefaultIfEmpty(float.NaN).Min();
            if (nearest > point.ClearTo)
            {
                ClearMusicFocus();
            }
            else if (!float.IsNaN(nearest))
            {
                // Full within the radius, falling to none at ClearTo: e.g. radius 10 and ClearTo 30
                // give 0.5 at 20.
                float span = point.ClearTo - point.Radius;
                float value = nearest <= point.Radius || span <= 0f ? 1f : 1f - (nearest - point.Radius) / span;
                music.SetVariable(FocusVariable, value);
            }
        }
    }

    /// <summary>Stops everything at once and closes the backend.</summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        StopAll(true);
        music?.Stop(true);
        music = null;
        disposed = true;
        audio.Dispose();
    }
}
