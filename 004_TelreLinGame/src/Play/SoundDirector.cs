/*
 * Turns what happens in the game world into sounds and scripted audio requests into managed cues.
 * Animation cues raised by the world's entities are queued by OnCue and played on the next Update.
 * Each Update also keeps gun shots, followed sounds, entity loops, status loops, held-item sounds
 * and the current scene's scripted sounds placed, and stops them once their source is gone. Script
 * requests come through Take and are kept per scene key, so a kept scene's sounds can pause and
 * resume. Save and Restore carry the music and the current scene's scripted sounds through a
 * checkpoint.
 */
using System.Numerics;
using System.Text.Json.Nodes;

using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Audio;
using TelreLin.Engine.Cameras;
using TelreLin.Engine.Scripting;
using TelreLin.Gameplay;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Effects;
using Barrier = TelreLin.Gameplay.Spells.Effects.Barrier;

namespace TelreLin.Game.Play;

/// <summary>The game's voice: watches the world's cues and plays them on the listener.</summary>
public sealed class SoundDirector : IDisposable, IScriptSounds
{
    private readonly GameWorld world;
    private readonly PlayedLevel level;
    /// <summary>
    /// Set when the stage's outward transition first shows, so the reverb fade is asked for only
    /// once; cleared again when a new scene key is entered.
    /// </summary>
    private bool fadingOut;
    private bool disposed;
    /// <summary>
    /// Counts StepWorld passes. Tracked entities and held items stamp it when seen, and any whose
    /// stamp lags behind after a pass is treated as gone.
    /// </summary>
    private int tick;
    /// <summary>
    /// Cues raised by the world between updates, queued by OnCue and drained in arrival order by
    /// Update.
    /// </summary>
    private readonly List<(Entity Source, AnimationCue Cue)> cues = [];
    /// <summary>
    /// Every sound a SoundCue started, per source entity, so a later SoundStopCue naming it can
    /// find it; Forget prunes stopped cues and departed sources.
    /// </summary>
    private readonly Dictionary<Entity, List<ISoundCue>> bySource = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The subset of those cues flagged to follow their source; Forget moves them onto the source
    /// every frame.
    /// </summary>
    private readonly Dictionary<Entity, List<ISoundCue>> following = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// One shot sound per firing item, with the entity that fired it, so a repeated firing cue for
    /// the same item does not start a second one.
    /// </summary>
    private readonly Dictionary<TelreLin.Gameplay.Items.Item, (Entity Owner, ISoundCue Shot)> guns = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Key of the scene last set up; starting at -1 makes the first scene seen always count as a
    /// change.
    /// </summary>
    private int scene = -1;
    /// <summary>
    /// Scripted sounds per scene key, kept while the player is away from a scene that is kept.
    /// </summary>
    private readonly Dictionary<int, SceneSounds> scenes = [];
    /// <summary>
    /// Voice lines by their negative request id, at most one per id.
    /// </summary>
    private readonly Dictionary<int, ISoundCue> lines = [];
    /// <summary>
    /// Per-entity sound state for characters, shields, barriers, mines and beams, stamped with the
    /// tick on each pass.
    /// </summary>
    private readonly Dictionary<Entity, Heard> heard = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<TelreLin.Gameplay.Items.Item, HeldSounds> held = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Scratch lists reused each pass, so entries can be removed after the dictionary has been
    /// enumerated rather than during it.
    /// </summary>
    private readonly List<Entity> goneEntities = [];
    private readonly List<TelreLin.Gameplay.Items.Item> goneItems = [];

    public SoundDirector(SoundSystem sounds, GameWorld world, PlayedLevel level)
    {
        this.Sounds = sounds ?? throw new ArgumentNullException(nameof(sounds));
        this.world = world ?? throw new ArgumentNullException(nameof(world));
        this.level = level ?? throw new ArgumentNullException(nameof(level));
        // Subscribed here and removed in Dispose; until then every entity cue reaches OnCue.
        world.Entities.Cue += this.OnCue;
    }

    public SoundSystem Sounds { get; }

    // A cue is kept only when it is one this director plays; it is played on the next update.
    private void OnCue(Entity source, AnimationCue cue)
    {
        // Any other cue type is dropped here and never reaches Play.
        if (cue is SoundCue or SoundStopCue or FootstepCue or GunfireCue or ConjureCue)
        {
            this.cues.Add((source, cue));
        }
    }

    public void Update(float dt, GameCamera camera)
    {
        ArgumentNullException.ThrowIfNull(camera);
        // After Dispose nothing is played, placed or stepped, even though callers may keep
        // calling.
        if (this.disposed)
        {
            return;
        }

        // The listener stands at the camera's ground point, and every placement and distance below
        // is heard from there.
        this.Sounds.Listen(new Vector3(camera.Ground.X, camera.Ground.Y, camera.Ground.Z));
        // The scene is settled before cues play, so a scene change set up here already applies to
        // this frame's sounds.
        this.StepScene();

        foreach ((Entity source, AnimationCue cue) in this.cues)
        {
            this.Play(source, cue);
        }
        this.cues.Clear();

        // Guns and followed cues are moved after this frame's cues start, so a cue started this
        // frame is placed at once.
        this.FollowGuns();
        this.Forget();
        this.StepWorld();
        this.StepSceneSounds();

        // Threat is true when at least one living character's mind has a current target.
        this.Sounds.Threat = world.Entities.Entities.Any(
            static e => e is Character { IsDead: false } c && c.Mind?.CurrentTarget != null);

        // Only players who are playing, whose avatar is alive and still in a manager, give a
        // position; with no session the list is empty.
        this.Sounds.Update(
            dt,
            world.Session?.Players
                .Where(static p => p.Playing && p.Avatar is { IsDead: false, Manager: not null })
                .Select(static p => p.Avatar.Position)
            ?? []);
    }

    // A spell's cue is attached to the source it played on, so a stop finds it again. A gun's is kept
    // separately: they ride the weapon, and stop where it does.
    private void Play(Entity source, AnimationCue cue)
    {
        ISoundCue? playedCue;
        switch (cue)
        {
            case SoundCue c:
                // The cue's optional magnitude becomes a Magnitude variable; a cue without one
                // gets no variables.
                playedCue = this.Sounds.Play(
                    (SoundBanks)c.Banks,
                    c.Cue,
                    SoundPlace.At(c.Position, c.Facing),
                    c.Magnitude is { } magnitude ? [("Magnitude", magnitude)] : []);
                // A null result means nothing sounded, so nothing is recorded for a later stop or
                // follow.
                if (playedCue is not null)
                {
                    if (!this.bySource.TryGetValue(source, out List<ISoundCue>? sung))
                    {
                        this.bySource[source] = sung = [];
                    }
                    sung.Add(playedCue);
                    if (c.Follow)
                    {
                        if (!this.following.TryGetValue(source, out List<ISoundCue>? rides))
                        {
                            this.following[source] = rides = [];
                        }
                        rides.Add(playedCue);
                    }
                }
                break;

            case SoundStopCue stop:
                if (this.bySource.TryGetValue(source, out List<ISoundCue>? sounding))
                {
                    // Matching is by name without regard to case, so every live cue of that name
                    // on this source stops; the stopped cues stay in the list until Forget prunes
                    // them.
                    foreach (ISoundCue drone in sounding.Where(c => string.Equals(c.Name, stop.Cue, StringComparison.OrdinalIgnoreCase) && !c.IsStopped))
                    {
                        drone.Stop(false);
                    }
                }
                break;

            // A material index outside FootstepCues, or one whose entry is null, matches no case
            // and plays nothing.
            case FootstepCue step when step.Material >= 0 && step.Material < FootstepCues.Length
                && FootstepCues[step.Material] is { } boot:
                this.Sounds.Play(SoundBanks.Materials, boot, SoundPlace.At(step.Feet, step.Facing), [
                    ("Weight", step.Mass),
                    ("WaterDepth", step.WaterDepth)]);
                break;

            case ConjureCue { Taken: true } summon when source is Character { IsPlayer: true }:
                // Only a player's conjured element calls out.
                if (ElementCue(summon.Element) is { } word)
                {
                    this.Sounds.Play(SoundBanks.Levels, word);
                }
                break;

            // A second firing cue for an item already in guns does nothing, so a held trigger
            // keeps a single shot sound.
            case GunfireCue { Firing: true } fire:
                if (!this.guns.ContainsKey(fire.Source)
                    && GunSound(fire.Source) is (var bank, var sound))
                {
                    ISoundCue? shot = this.Sounds.Play(bank, sound, SoundPlace.At(source.Position, Forward(source)));
                    if (shot is not null)
                    {
                        this.guns[fire.Source] = (source, shot);
                    }
                }
                break;

            // Reached only by a gunfire cue that is not firing, since firing ones are taken above
            // even when they play nothing.
            case GunfireCue ceasing:
                if (this.guns.Remove(ceasing.Source, out (Entity Owner, ISoundCue Shot) gunning))
                {
                    gunning.Shot.Stop(false);
                }
                break;
        }
    }

    /// <summary>Which sound, and from which bank, sings when this gun is fired (<see langword="null"/> for one the game has none for).</summary>
    public static (SoundBanks Bank, string Cue)? GunSound(TelreLin.Gameplay.Items.Item gun)
    {
        // The sound string is either a bare cue, played from the Weapons bank, or a bank name and
        // cue split by one slash. For example "Weapons/x" gives (Weapons, "x") and "x" gives
        // (Weapons, "x"); a bank name that does not parse, or three or more parts, gives null.
        ArgumentNullException.ThrowIfNull(gun);
        string? sound = gun.Template.Gun?.Sound;
        if (string.IsNullOrEmpty(sound))
        {
            return null;
        }

        string[] parts = sound.Split('/');
        return parts.Length switch
        {
            2 when Enum.TryParse(parts[0], ignoreCase: true, out SoundBanks bank) => (bank, parts[1]),
            1 => (SoundBanks.Weapons, parts[0]),
            _ => null,
        };
    }

    /// <summary>
    /// Non-characters have no body facing, so they face along negative Z.
    /// </summary>
    private static Vector3 Forward(Entity entity) =>
        entity is Character character ? character.Body.Facing : -Vector3.UnitZ;

    // A weapon's sound is told where its owner is each frame, and stops when the weapon is let go.
    private void FollowGuns()
    {
        // Iterates a copy because finished guns are removed from the dictionary inside the loop.
        foreach (KeyValuePair<TelreLin.Gameplay.Items.Item, (Entity Owner, ISoundCue Shot)> gunning in this.guns.ToList())
        {
            (TelreLin.Gameplay.Items.Item gun, Entity owner, ISoundCue shot) = (gunning.Key, gunning.Value.Owner, gunning.Value.Shot);
            // A shot ends when its cue has already stopped, its owner is dead or out of the
            // manager, or the gun is no longer attached; it is stopped before being forgotten.
            if (shot.IsStopped || owner.IsDead || owner.Manager is null || !gun.IsAttached)
            {
                shot.Stop(false);
                this.guns.Remove(gun);
                continue;
            }

            this.Sounds.Place(shot, SoundPlace.At(owner.Position, Forward(owner)));
        }
    }

    // Cues no longer being followed go quiet, and what has stopped closes its door.
    private void Forget()
    {
        foreach ((int key, ISoundCue cue) in this.lines)
        {
            if (cue.IsStopped)
            {
                this.lines.Remove(key);
            }
        }

        // A source drops out of bySource once all its cues have stopped or it has left its
        // manager; its cues there are not stopped by this.
        foreach ((Entity source, List<ISoundCue> sung) in this.bySource.ToList())
        {
            sung.RemoveAll(c => c.IsStopped);
            if (sung.Count == 0 || source.Manager is null)
            {
                this.bySource.Remove(source);
            }
        }
        foreach ((Entity source, List<ISoundCue> rides) in this.following.ToList())
        {
            rides.RemoveAll(c => c.IsStopped);
            // A followed cue whose source has left the manager is stopped, since there is no
            // longer a position to move it to.
            if (source.Manager is null)
            {
                rides.ForEach(c => c.Stop(false));
                this.following.Remove(source);
                continue;
            }
            if (rides.Count == 0)
            {
                this.following.Remove(source);
                continue;
            }
            // All followed cues of one source share one place, computed once per source.
            SoundPlace place = SoundPlace.At(source.Position, Forward(source));
            foreach (ISoundCue cue in rides)
            {
                this.Sounds.Place(cue, place);
            }
        }
    }

    // The room's character begins to bleed away as the level lets go of the player, and the room set
    // for what comes next once that merge is done.
    private void StepScene()
    {
        // The fade fires once per outward transition; fadingOut keeps later frames of the same
        // transition from repeating it.
        if (level.Level.Stage.Transition is { Out: true } && !this.fadingOut)
        {
            this.fadingOut = true;
            this.Sounds.FadeReverb();
        }

        LevelScene? current = level.Current;
        // A null current scene leaves the room and the music focus as they were.
        if (current is not null && current.Key != this.scene)
        {
            this.scene = current.Key;
            this.fadingOut = false;

            // Entering any new scene drops whatever music focus a script set before.
            this.Sounds.ClearMusicFocus();
            SceneSettings? settings = current.Definition.Settings;
            // Without settings, the room falls back to None (outside) with a reverb mix of 0.
            this.Sounds.SetRoom(settings?.RoomType ?? RoomType.None, settings?.ReverbMix ?? 0);
        }
    }

    public void Dispose()
    {
        // A second call returns here, so the handler is removed and sounds are stopped only once.
        if (this.disposed)
        {
            return;
        }
        this.disposed = true;

        world.Entities.Cue -= this.OnCue;
        // The world's sounds stop first, then the scripted scene sounds, which are also forgotten.
        this.Sounds.StopAll(false);
        this.StopSceneSounds(false);
    }

    // -----------------------------------------------------------------------
    // Scripted sounds: the voice lines and named sounds a scene's puppeteers play, and the tune a
    // cutscene asks for. The gameplay layer can say the words; only here do they sound.
    // -----------------------------------------------------------------------

    /// <summary>The song the level has asked for now (<see langword="null"/> when it has asked for none).</summary>
    public (SoundBanks Bank, string Cue, float? Focus)? Music { get; private set; }

    /// <summary>Play or stop whatever the request asks for; <see langword="false"/> to let anything else answer.</summary>
    public bool Take(ScriptRequest request)
    {
        // The order of cases matters: a negative id is a voice line, id 0 a one-off sound, a
        // request without a place a global sound, and any other id a located one. For example a
        // PlaySoundRequest with id 5 and no At goes to PlayGlobal, and with an At to PlayLocated.
        switch (request)
        {
            case PlaySoundRequest { Id: var id } played when id < 0:
            {
                // A line: one at a time, a new one in place of whatever this mouth was saying.
                this.lines.Remove(id, out ISoundCue? said);
                // Stopping the old line before starting the new keeps one voice per id; a line
                // with no place gets no SoundPlace.
                said?.Stop(false);
                ISoundCue? line = this.Sounds.Play(
                    played.Bank,
                    played.Cue,
                    played.At is { } place ? SoundPlace.At(place, -Vector3.UnitZ) : null,
                    Volume(played.Volume));
                if (line is not null)
                {
                    // A line that failed to start leaves its id free, so a later stop for it finds
                    // nothing.
                    this.lines[id] = line;
                }
                return true;
            }

            // Stopping a line also forgets it, and Instant chooses whether it cuts off at once.
            case StopSoundRequest { Id: < 0 } stopping:
                if (this.lines.Remove(stopping.Id, out ISoundCue? muted))
                {
                    muted.Stop(stopping.Instant);
                }
                return true;

            case PlaySoundRequest { Id: 0 } played:
                // An id-0 sound is played and not kept, so it cannot be stopped or retuned later;
                // it is placed only when both Apply3D and a position are given.
                this.Sounds.Play(played.Bank, played.Cue, played is { Apply3D: true, At: { } spot } ? SoundPlace.At(spot, -Vector3.UnitZ) : null, Volume(played.Volume));
                return true;

            case PlaySoundRequest { At: null } played:
                this.PlayGlobal(played);
                return true;

            case PlaySoundRequest played:
                this.PlayLocated(played);
                return true;

            case StopSoundRequest stopping:
                this.Stop(stopping.Id, stopping.Instant);
                return true;

            case SetVolumeRequest tune:
                this.Tune(tune.Id, tune.Volume);
                return true;

            case PlayMusicRequest played:
                // The request is remembered in Music before playing, so Save writes what was asked
                // for.
                this.Music = (played.Bank, played.Cue, played.Focus);
                this.Sounds.PlayMusic(played.Bank, played.Cue, played.Focus);
                return true;

            case StopMusicRequest:
                this.Music = null;
                this.Sounds.StopMusic();
                return true;

            case MusicFocusRequest focus:
                this.Sounds.FocusMusic(focus.At, focus.Radius, focus.ClearTo);
                return true;

            // Returning false lets other handlers answer the scene change too; a change from a
            // scene to itself is ignored here.
            case SceneChangedRequest changed when changed.From != changed.To:
                this.Leave(changed.From, changed.Kept);
                this.Enter(changed.To);
                return false;
        }

        return false;
    }

    /// <summary>The volume a voice asked for, or none, so its cue's own stands.</summary>
    private static (string, float)[] Volume(float? volume) =>
        volume is { } level ? [("Volume", level)] : [];

    /// <summary>The sounds of this room, kept from one pass through its level to the next.</summary>
    private SceneSounds Here =>
        this.scenes.TryGetValue(level.Current?.Key ?? 0, out SceneSounds? scene)
            ? scene
            : this.scenes[level.Current?.Key ?? 0] = new SceneSounds();

    // The same number in this room for the same sound: it is asked for again, not shouted over.
    private void PlayGlobal(PlaySoundRequest request)
    {
        Dictionary<int, Named> globals = this.Here.Global;
        // A different bank or cue under the same id stops the old sound and replaces its entry;
        // the same pair, ignoring case, keeps the entry and its cue.
        if (!globals.TryGetValue(request.Id, out Named? held)
            || held.Bank != request.Bank || !string.Equals(held.Cue, request.Cue, StringComparison.OrdinalIgnoreCase))
        {
            held?.Playing?.Stop(false);
            // A global entry has no place, no radius and no 3D pan.
            globals[request.Id] = held = new Named(request.Bank, request.Cue, request.Volume, null, 0, false);
        }
        // A volume given now is the one that stands; one left out lets what it is already at stand.
        held.Volume = request.Volume ?? held.Volume;
        // Start restarts the sound only if it has stopped, otherwise retunes and resumes it.
        this.Start(held);
    }

    // Where it is already sounding is where it stays; asking for it again is not asking it from the top.
    private void PlayLocated(PlaySoundRequest request)
    {
        // An id that is already present is left untouched, even if the new request carries a
        // different cue, place or volume.
        if (!this.Here.Located.ContainsKey(request.Id))
        {
            Named named = new(request.Bank, request.Cue, request.Volume, request.At, request.Radius, request.Apply3D);
            this.Here.Located[request.Id] = named;
            this.Start(named);
        }
    }
    private void Start(Named named)
    {
        // A fresh cue is taken only when there is none or the last one is stopped or stopping; Get
        // is used here and the cue is set going by the Play call below.
        if (named.Playing is not { IsStopped: false, IsStopping: false })
        {
            named.Playing = this.Sounds.Get(named.Bank, named.Cue, Volume(named.Volume));
            if (named.Playing is not null && named is { Apply3D: true, At: { } place })
            {
                // A 3D sound begins where it was asked to be heard from.
                this.Sounds.Place(named.Playing, SoundPlace.At(place, -Vector3.UnitZ));
            }
        }
        else if (named.Volume is { } tuned)
        {
            // A sound already playing is retuned rather than restarted.
            named.Playing.SetVariable("Volume", tuned);
        }

        // Whether fresh or reused, a paused cue resumes and one not playing starts, so each call
        // leaves the sound playing.
        if (named.Playing is { IsPaused: true } pausedSound)
        {
            pausedSound.Resume();
        }
        else if (named.Playing is { IsPlaying: false } readySound)
        {
            readySound.Play();
        }
    }
    private void Stop(int id, bool instant)
    {
        // A located sound is forgotten when stopped; a global one keeps its entry and volume, so
        // asking for the same id again restarts it as it was.
        if (this.Here.Located.Remove(id, out Named? located))
        {
            located.Playing?.Stop(instant);
        }
        else if (this.Here.Global.TryGetValue(id, out Named? global))
        {
            global.Playing?.Stop(instant);
        }
    }
    private void Tune(int id, float volume)
    {
        // A located sound's new volume goes to its cue only; a global one also stores it, so a
        // restart through Start plays at the tuned level.
        if (this.Here.Located.TryGetValue(id, out Named? located))
        {
            located.Playing?.SetVariable("Volume", volume);
        }
        else if (this.Here.Global.TryGetValue(id, out Named? global))
        {
            global.Volume = volume;
            global.Playing?.SetVariable("Volume", volume);
        }
    }

    // A room's located sounds are told how far they are from the listener, and dropped once they stop.
    private void StepSceneSounds()
    {
        // Nothing is created for a scene that has no scripted sounds.
        if (!this.scenes.TryGetValue(level.Current?.Key ?? 0, out SceneSounds? scene))
        {
            return;
        }

        // Distances are measured from a point 20 units below the listener.
        Vector3 heard = this.Sounds.Listener.Position - new Vector3(0, 20, 0);
        foreach ((int key, Named named) in scene.Located.ToList())
        {
            if (named.Playing is not { IsStopped: false, IsStopping: false })
            {
                // A located sound that has stopped, or is stopping, is forgotten, so the same id
                // can be asked for again.
                scene.Located.Remove(key);
                continue;
            }
            if (named.At is { } at)
            {
                if (named.Radius > 0)
                {
                    // NormalizedDistance is the distance over the radius: listener at (0,20,0) and
                    // sound at (0,0,30) give a distance of 30, and with radius 60 a value of 0.5.
                    // A radius of zero or less skips the variable.
                    named.Playing.SetVariable("NormalizedDistance", Vector3.Distance(at, heard) / named.Radius);
                }
                if (named.Apply3D)
                {
                    this.Sounds.Place(named.Playing, SoundPlace.At(at, -Vector3.UnitZ));
                }
            }
            // Distance is set to 0 on every located sound each frame, with or without a place.
            named.Playing.SetVariable("Distance", 0);
        }
    }

    // Stepping out of a room holds its sound still; a room the player does leave carries nothing off either way.
    private void Leave(int scene, bool kept)
    {
        // An unknown scene has nothing to hold or stop.
        if (!this.scenes.TryGetValue(scene, out SceneSounds? changed))
        {
            return;
        }

        foreach (Named named in changed.Global.Values.Concat(changed.Located.Values))
        {
            if (kept)
            {
                // A kept scene's sounds are paused and stay in scenes, so Enter can resume them.
                named.Playing?.Pause();
            }
            else
            {
                named.Playing?.Stop(false);
            }
        }
        if (!kept)
        {
            // A scene that is not kept loses its entry, so returning to it starts empty.
            this.scenes.Remove(scene);
        }
    }

    // It carries on from where it was, not from the top.
    private void Enter(int scene)
    {
        // Only paused sounds resume; stopped ones stay stopped until asked for again.
        if (this.scenes.TryGetValue(scene, out SceneSounds? returned))
        {
            foreach (Named named in returned.Global.Values.Concat(returned.Located.Values))
            {
                if (named.Playing is { IsPaused: true } kept)
                {
                    kept.Resume();
                }
            }
        }
    }
    /// <summary>
    /// A scene's global sounds, keyed by request id, and its located ones, also keyed by id.
    /// </summary>
    private sealed class SceneSounds
    {
        public Dictionary<int, Named> Global { get; } = [];
        public Dictionary<int, Named> Located { get; } = [];
    }
    /// <summary>
    /// The per-id record of a scripted sound: what to play, at what volume, where, and the cue
    /// currently playing it.
    /// </summary>
    private sealed record Named(
        SoundBanks Bank,
        string Cue,
        float? Volume,

        // Where the sound is heard from: its magnitude falls off there, and with Apply3D its pan does too. Null is heard just as loud from anywhere.
        Vector3? At,
        float Radius,
        bool Apply3D)
    {
        /// <summary>
        /// The live cue is left out of JSON, so a saved record carries only what to play.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public ISoundCue? Playing { get; set; }

        /// <summary>
        /// Redeclared as settable so PlayGlobal and Tune can change the stored volume after the
        /// record is made.
        /// </summary>
        public float? Volume { get; set; } = Volume;
    }

    /// <summary>
    /// A checkpoint's audio: the requested music plus, for each scripted sound, its record and
    /// whether it was sounding.
    /// </summary>
    private sealed record Saved(
        (SoundBanks Bank, string Cue, float? Focus)? Music,
        IReadOnlyList<(int Key, Named Named, bool Playing)> Global,
        IReadOnlyList<(int Key, Named Named, bool Playing)> Located);

    private void StopSceneSounds(bool immediate)
    {
        // Stops every scripted sound of every scene, kept or current, and then forgets them all.
        foreach (Named named in this.scenes.Values.SelectMany(s => s.Global.Values.Concat(s.Located.Values)))
        {
            named.Playing?.Stop(immediate);
        }
        this.scenes.Clear();
    }
    /// <summary>
    /// Anything other than a Saved object gives null.
    /// </summary>
    public JsonNode? Write(object saved) =>
        saved is Saved tuned ? System.Text.Json.JsonSerializer.SerializeToNode(tuned, SavedCheckpoint.Json) : null;

    /// <summary>
    /// The check handed to the reader requires every global and located entry to carry its Named
    /// record.
    /// </summary>
    public object Read(JsonNode node) => SavedCheckpoint.Read<Saved>(
        node,
        static saved => Enumerable.Concat(saved.Global, saved.Located).All(n => n.Named is not null));

    public object Save()
    {
        // Only the current scene's sounds are saved; sounds of other scenes, paused or not, are
        // left out.
        SceneSounds here = this.scenes.GetValueOrDefault(level.Current?.Key ?? 0) ?? new SceneSounds();
        return new Saved(this.Music, Keep(here.Global), Keep(here.Located));
    }

    private static List<(int Key, Named Named, bool Playing)> Keep(Dictionary<int, Named> sounds) =>
        sounds.Select(static p => (p.Key, p.Value with { Playing = null }, p.Value.Playing is { IsStopped: false, IsStopping: false })).ToList();

    /// <summary>Silences everything, then picks up the saved song and this scene's saved sounds.</summary>
    public void Restore(object? saved)
    {
        // Everything is silenced at once and all tracking is cleared before anything is started
        // again from the checkpoint.
        this.Sounds.StopAll(true);
        this.StopSceneSounds(true);

        foreach ((Entity Owner, ISoundCue Shot) in this.guns.Values)
        {
            Shot.Stop(true);
        }
        this.guns.Clear();
        this.bySource.Clear();
        this.following.Clear();
        this.cues.Clear();
        this.ForgetTheWorld();
        foreach (ISoundCue line in this.lines.Values)
        {
            line.Stop(true);
        }
        this.lines.Clear();

        // What was asked for, too: the song and the sounds of this stretch, picked up where they stood.
        this.Sounds.StopMusic();

        Saved? world = saved as Saved;
        this.Music = world?.Music;
        // Music restarts only when the checkpoint asked for some; otherwise it stays stopped.
        if (this.Music is (var bank, var cue, var focus))
        {
            this.Sounds.PlayMusic(bank, cue, focus);
        }

        // Without a Saved object there are no scene sounds to rebuild, so the scenes stay empty.
        if (world is null)
        {
            return;
        }
        var scene = new SceneSounds();
        // The rebuilt sounds go under the checkpoint's scene if there is one, else the current
        // scene, else key 0.
        this.scenes[level.Checkpoint?.Scene ?? (level.Current?.Key ?? 0)] = scene;
        // Every global entry is restored, with its id and volume, but only those that were
        // sounding are started; the rest wait to be asked for again.
        foreach ((int key, Named named, bool playing) in world.Global)
        {
            scene.Global[key] = named with { Playing = null };
            if (playing)
            {
                this.Start(scene.Global[key]);
            }
        }
        // Located sounds that had stopped are not restored at all, leaving their ids free.
        foreach ((int key, Named named, _) in world.Located.Where(static s => s.Playing))
        {
            scene.Located[key] = named with { Playing = null };
            this.Start(scene.Located[key]);
        }
    }

    /// <summary>The cue for one element (<see langword="null"/> for one it has none for).</summary>
    public static string? ElementCue(Elements element) => element switch
    {
        Elements.Fire => "ui_element_fire",
        Elements.Cold => "ui_element_cold",
        Elements.Water => "ui_element_water",
        Elements.Earth or Elements.Life or Elements.Cure or Elements.Shield
            or Elements.Arcane or Elements.Steam or Elements.Ice or Elements.Lightning
            => "ui_element_" + element.ToString().ToLowerInvariant(),
        _ => null,
    };

    /// <summary>The barrier cues for the elements making it up, earth-and-ice their own sound.</summary>
    public static IEnumerable<string> BarrierCues(Elements elements)
    {
        // Earth, cold or both give one shared cue first. For example Earth|Cold|Fire gives
        // "spell_ice_earth_barrier" and then "spell_fire_barrier".
        bool earth = elements.HasFlag(Elements.Earth);
        if (earth || elements.HasFlag(Elements.Cold))
        {
            yield return earth && elements.HasFlag(Elements.Cold) ? "spell_ice_earth_barrier"
                       : earth                                    ? "spell_earth_barrier"
                                                                  : "spell_ice_barrier";
        }
        // Each remaining element present adds its own cue, in this fixed order.
        foreach (Elements element in new[] {
            Elements.Arcane, Elements.Cure, Elements.Fire, Elements.Life, Elements.Lightning,
            Elements.Shield, Elements.Steam, Elements.Water })
        {
            if (elements.HasFlag(element))
            {
                yield return "spell_" + element.ToString().ToLowerInvariant() + "_barrier";
            }
        }
    }

    private void StepWorld()
    {
        // The tick moves first, so every entity seen in this pass carries the new stamp.
        this.tick++;
        foreach (Entity entity in world.Entities.Entities)
        {
            // Only characters, spell shields, barriers, mines and beams are tracked; other
            // entities never get a Heard.
            if (entity is not (Character or SpellShield or Barrier or SpellMine or Beam))
            {
                continue;
            }

            // first is true only on the pass in which an entity is first tracked, which starts its
            // loops once.
            bool first = !this.heard.TryGetValue(entity, out Heard? state);
            state ??= this.heard[entity] = new Heard();
            state.Seen = this.tick;
            // The last place is stored so a sound can still be played there after the entity has
            // left.
            SoundPlace at = state.At = SoundPlace.At(entity.Position, Forward(entity));

            switch (entity)
            {
                case Character character:
                    this.StepCharacter(character, state, first, at);
                    break;

                case SpellShield shield:
                {
                    // Health is hit points over 5000: 2500 hit points give 0.5, and it is set on
                    // the shield's cues every pass.
                    var health = ("Health", shield.HitPoints / 5000f);
                    if (first)
                    {
                        Keep(state, this.Sounds.Play(SoundBanks.Life, "spell_shield", at, health));
                    }
                    this.Follow(state, at, health);
                    break;
                }

                case Barrier barrier:
                    if (first)
                    {
                        foreach (string cue in BarrierCues(barrier.Spell.Element))
                        {
                            Keep(state, this.Sounds.Play(SoundBanks.Life, cue, at));
                        }
                    }
                    this.Follow(state, at);
                    break;

                // A mine's sound is played once and not kept, so nothing of it is stopped later.
                case SpellMine when first:
                    this.Sounds.Play(SoundBanks.Life, "spell_mine01", at);
                    break;

                case Beam beam:
                    this.StepBeam(beam, state, first, at);
                    break;
            }
        }

        // What is no longer in the world stops its sounds.
        this.LetGoOfTheGone();
    }

    // The seen stamp is the only evidence a shell gone between two peeks ever leaves behind.
    private void LetGoOfTheGone()
    {
        // An entity not stamped this tick was absent from the world list; its sounds stop, and a
        // shattered body that was never heard breaking gets its gib at its last place.
        this.goneEntities.Clear();
        foreach ((Entity entity, Heard state) in this.heard)
        {
            if (state.Seen == this.tick)
            {
                continue;
            }
            StopAll(state);
            this.goneEntities.Add(entity);
            if (entity is Character { IsOverkilled: true } && !state.Shattered)
            {
                this.Sounds.Play(SoundBanks.Misc, "misc_gib", state.At);
            }
        }
        this.goneEntities.ForEach(e => this.heard.Remove(e));

        this.goneItems.Clear();
        // Held items are stamped only by Hold, so an item not held this pass, including one whose
        // carrier died, stops its sounds and is forgotten.
        foreach ((TelreLin.Gameplay.Items.Item item, HeldSounds state) in this.held)
        {
            if (state.Seen == this.tick)
            {
                continue;
            }
            foreach (ISoundCue? cue in state.Cues)
            {
                cue?.Stop(false);
            }
            this.goneItems.Add(item);
        }
        this.goneItems.ForEach(i => this.held.Remove(i));
    }

    private void StepCharacter(Character character, Heard state, bool first, SoundPlace at)
    {
        // Shattered keeps the gib to one play, here or in LetGoOfTheGone.
        if (character.IsOverkilled && !state.Shattered)
        {
            // A body blown apart is heard once.
            state.Shattered = true;
            this.Sounds.Play(SoundBanks.Misc, "misc_gib", at);
        }

        // A dead character's sounds stop once, on the first pass it is seen dead; its statuses and
        // items are then not stepped.
        if (character.IsDead)
        {
            if (!state.Dead)
            {
                state.Dead = true;
                StopAll(state);
            }
            return;
        }
        // A new or revived character starts its template's sounds again, since StopAll emptied its
        // owned cues at death.
        if (first || state.Dead)
        {
            state.Dead = false;
            foreach (TemplateSound sound in character.Template.Sounds)
            {
                Keep(state, this.Sounds.Play((SoundBanks)sound.Banks, sound.Cue, at));
            }
        }

        this.StepStatuses(character, state, at);

        // Slots 0 to 7 are checked, and only attached items whose template has sounds.
        for (int slot = 0; slot < 8; slot++)
        {
            TelreLin.Gameplay.Items.Item? item = character.ItemIn(slot);
            if (item?.Template is { Sounds.Count: > 0 } && item.IsAttached)
            {
                this.Hold(item, SoundPlace.At(item.Position, Forward(character)));
            }
        }
    }
    // A status is heard only when the character's body has it, wet or burning until the fire goes out, the chill until it thaws.
    private void StepStatuses(Character character, Heard state, SoundPlace at)
    {
        // The index into StatusLoops is also the index into Had and Statuses, so those arrays
        // follow its order.
        for (int i = 0; i < StatusLoops.Length; i++)
        {
            (StatusEffects effect, string cue) = StatusLoops[i];
            bool has = character.Statuses.Has(effect);
            // On gaining a status its loop starts; while it lasts the loop is moved with the body;
            // a start that returned null is not retried until the status is lost and gained again.
            if (has && !state.Had[i])
            {
                state.Statuses[i] = this.Sounds.Play(SoundBanks.Life, cue, at);
            }
            else if (has && state.Statuses[i] is { } cueing)
            {
                this.Sounds.Place(cueing, at);
            }
            else if (!has && state.Had[i])
            {
                state.Statuses[i]?.Stop(false);
                state.Statuses[i] = null;
                // Losing wet or frozen always plays the steam hit; losing burning plays it only
                // while the character is wet.
                if (effect != StatusEffects.Burning || character.Statuses.Has(StatusEffects.Wet))
                {
                    this.Sounds.Play(SoundBanks.Life, "spell_steam_hit", at);
                }
            }
            state.Had[i] = has;
        }
    }

    // An item a character holds sings from where it is.
    private void Hold(TelreLin.Gameplay.Items.Item item, SoundPlace at)
    {
        IReadOnlyList<TemplateSound> items = item.Template.Sounds;
        // A new item's state is sized to its template's sound count when first held.
        HeldSounds state = this.held.TryGetValue(item, out HeldSounds? held)
            ? held
            : this.held[item] = new HeldSounds(items.Count);
        state.Seen = this.tick;

        for (int i = 0; i < items.Count; i++)
        {
            ISoundCue? cue = state.Cues[i];
            // A slot whose cue failed to start is marked missing and is not retried while the item
            // stays tracked.
            if (state.Missing[i])
            {
                continue;
            }
            // A template that pauses its sounds pauses every live slot; otherwise paused slots
            // resume and stopped or empty ones start again.
            if (item.Template.PauseSounds)
            {
                cue?.Pause();
            }
            else if (cue is { IsPaused: true })
            {
                cue.Resume();
            }
            else if (cue is null or { IsStopped: true })
            {
                // The place is used only when a cue starts; a cue already sounding is not moved
                // here.
                state.Cues[i] = this.Sounds.Play((SoundBanks)items[i].Banks, items[i].Cue, at);
                state.Missing[i] = state.Cues[i] is null;
            }
        }
    }

    private static void Keep(Heard state, ISoundCue? cue)
    {
        // A failed start leaves nothing to follow or stop.
        if (cue is not null)
        {
            state.Own.Add(cue);
        }
    }

    /// <summary>
    /// Every owned cue is moved to the entity's place and given each variable; a call without
    /// variables only moves them.
    /// </summary>
    private void Follow(Heard state, SoundPlace at, params ReadOnlySpan<(string, float)> variables)
    {
        foreach (ISoundCue cue in state.Own)
        {
            this.Sounds.Place(cue, at);
            foreach ((string name, float value) in variables)
            {
                cue.SetVariable(name, value);
            }
        }
    }

    private void StepBeam(Beam beam, Heard state, bool first, SoundPlace at)
    {
        // A beam is either arcane or life, and that word picks both its stage cues.
        string kind = beam.IsArcane ? "arcane" : "life";
        if (first)
        {
            // Stage one and one spray per extra element are started once, each spray at magnitude
            // 1, and followed like any owned cue.
            Keep(state, this.Sounds.Play(SoundBanks.Life, "spell_" + kind + "_ray_stage1", at));
            foreach (string spray in SpellSounds.ExtraSprays(beam.ExtraElements))
            {
                Keep(state, this.Sounds.Play(SoundBanks.Life, spray, at, ("Magnitude", 1)));
            }
        }

        // Where the spell is striking is where its second voice is.
        if (beam.IsHitting && !beam.IsDead)
        {
            // The strike point is the beam's start plus its direction times its length: start
            // (0,0,0), direction (1,0,0) and length 12 give (12,0,0).
            SoundPlace striking = SoundPlace.At(beam.Position + beam.Direction * beam.Length, beam.Direction);
            // A live stage-two loop is moved; a missing or stopped one is started afresh at the
            // strike point.
            if (state.Loop is { IsStopped: false } kept)
            {
                this.Sounds.Place(kept, striking);
            }
            else
            {
                state.Loop = this.Sounds.Play(SoundBanks.Life, "spell_" + kind + "_ray_stage2", striking);
            }
        }
        else
        {
            // When the beam stops hitting or is dead, its stage-two loop stops and is forgotten,
            // and hitting again starts a new one.
            state.Loop?.Stop(false);
            state.Loop = null;
        }
    }
    // Stopping what it is owned of, each cue exactly once.
    private static void StopAll(Heard state)
    {
        // Each list is cleared after stopping, so a second call stops nothing twice.
        state.Loop?.Stop(false);
        state.Loop = null;
        foreach (ISoundCue cue in state.Own)
        {
            cue.Stop(false);
        }
        foreach (ISoundCue? cue in state.Statuses)
        {
            cue?.Stop(false);
        }
        state.Own.Clear();
        Array.Clear(state.Statuses);
        // Clearing Had makes a status still present after a revival sound again.
        Array.Clear(state.Had);
    }

    /// <summary>
    /// Drops the tracking without stopping any cue; Restore calls it after Sounds.StopAll.
    /// </summary>
    private void ForgetTheWorld()
    {
        this.heard.Clear();
        this.held.Clear();
    }

    // The footstep cue for each ground material; null where there is none.
    public static readonly string?[] FootstepCues =
        ["footstep_generic", "footstep_gravel", "footstep_grass", "footstep_wood", "footstep_snow",
         "footstep_stone", "footstep_mud", "footstep_generic", "footstep_water", null];
    /// <summary>
    /// The status loops checked for every living character; the order fixes the index used in
    /// Heard.
    /// </summary>
    private static readonly (StatusEffects Effect, string Cue)[] StatusLoops =
    {
        (StatusEffects.Burning, "spell_fire_onfire"),
        (StatusEffects.Wet,    "spell_water_drip"),
        (StatusEffects.Frozen, "spell_ice_frozen"),
    };

    /// <summary>
    /// A tracked entity's sound state: owned loops, beam loop, status loops and the tick when it
    /// was last seen.
    /// </summary>
    private sealed class Heard
    {
        /// <summary>
        /// Dead marks that StopAll already ran for this death, and Shattered that the gib already
        /// played.
        /// </summary>
        public bool Dead { get; set; }
        public bool Shattered { get; set; }
        /// <summary>
        /// The beam's stage-two loop at its strike point.
        /// </summary>
        public ISoundCue? Loop { get; set; }
        public int Seen { get; set; }
        public SoundPlace At { get; set; }
        public List<ISoundCue> Own { get; } = [];
        /// <summary>
        /// Statuses holds one loop per StatusLoops entry, and Had whether the status was present on
        /// the last pass.
        /// </summary>
        public ISoundCue?[] Statuses { get; } = new ISoundCue?[StatusLoops.Length];
        public bool[] Had { get; } = new bool[StatusLoops.Length];
    }

    /// <summary>
    /// One cue per template sound of a held item, a flag per slot that failed to start, and the
    /// tick it was last held.
    /// </summary>
    private sealed class HeldSounds
    {
        public HeldSounds(int count)
        {
            this.Cues = new ISoundCue?[count];
            this.Missing = new bool[count];
        }

        public ISoundCue?[] Cues { get; }
        public bool[] Missing { get; }
        public int Seen { get; set; }
    }
}
