using System.Globalization;
using System.IO;
using System.Numerics;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Engine.Scripting;

/// <summary>Requests that the sound with the given id be stopped.</summary>
public sealed class StopSoundAction : ScriptAction
{
    /// <summary>Passed along with the stop request.</summary>
    public bool Instant { get; set; }

    protected override void Execute() => Scene.Stage.Request(new StopSoundRequest(Hash(Id), Instant));

    public string Id { get; set; } = "";
}

/// <summary>Starts a music cue.</summary>
public sealed class PlayMusicAction : ScriptAction
{
    private (SoundBanks Bank, string Cue) cue;

    /// <summary>Optional value passed along with the music request.</summary>
    public float? FocusValue { get; set; }

    public override void Initialize() =>
        cue = ScriptCues.Read(Cue, SoundBanks.Music, "playMusic");

    protected override void Execute() => Scene.Stage.Request(new PlayMusicRequest(cue.Bank, cue.Cue, FocusValue));

    public string Cue { get; set; } = "";
}

/// <summary>
/// Starts a dialogue. The position is either the trigger sender ("interactor"), a named
/// character or place, two comma-separated numbers for an on-screen coordinate, or three
/// comma-separated numbers for a world point.
/// </summary>
public sealed class StartDialogAction : ScriptAction
{
    private readonly Queue<Character?> senders = [];
    private Vector2? onScreen;
    private Vector3? at;

    /// <summary>Dialog identifier.</summary>
    public string Dialog { get; set; } = "";

    /// <summary>"interactor" (the trigger sender), a named character or place, or "x,y" on-screen coordinates.</summary>
    public string Position { get; set; } = "interactor";

    public bool ForceOnScreen { get; set; }

    public override void Initialize()
    {
        // A plain name yields one part and sets neither field. Any count other than two or three
        // parts is also treated as a name.
        var parts = Position.Split(',');
        try
        {
            if (parts.Length == 2)
                onScreen = new Vector2(Number(parts[0]), Number(parts[1]));
            else if (parts.Length == 3)
                at = new Vector3(Number(parts[0]), Number(parts[1]), Number(parts[2]));
        }
        catch (FormatException exception)
        {
            // The parse error is rethrown with the element and attribute text, so bad level data
            // points at its source.
            throw new InvalidDataException($"<startDialog position=\"{Position}\">: {exception.Message}", exception);
        }
    }

    public override void OnTrigger(Character? sender)
    {
        base.OnTrigger(sender);
        // Senders are queued so that each Execute takes the oldest pending sender. An Execute with
        // nothing queued gets null.
        senders.Enqueue(sender);
    }

    protected override void Execute()
    {
        var sender = senders.Count > 0 ? senders.Dequeue() : null;
        var dialog = Hash(Dialog);
        // Coordinate positions skip the name lookup and never pass an actor.
        if (onScreen is not null || at is not null)
        {
            Scene.Stage.Request(new StartDialogRequest(dialog, null, at, onScreen, ForceOnScreen));
            return;
        }
        // An entity that isn't a Character gives a null actor, as if it weren't found.
        var actor = Position == "interactor" ? sender : Scene.World.Entities.FindByUniqueId(Hash(Position)) as Character;
        // With no actor, a place with the same name is used instead. This includes "interactor"
        // when there is no sender.
        Vector3? anchor = actor is not null ? null : Scene.Places.Placement(Hash(Position), Scene.Random).Translation;
        Scene.Stage.Request(new StartDialogRequest(dialog, actor, anchor, default, ForceOnScreen));
    }

    /// <summary>
    /// The invariant culture makes "1.5" parse the same in every locale. Non-numeric text throws
    /// FormatException, which Initialize wraps.
    /// </summary>
    private static float Number(string text) =>
        float.Parse(text, CultureInfo.InvariantCulture);
}

/// <summary>
/// Host-only: changes the level, passing spawn points for the first four players.
/// </summary>
public sealed class ChangeSceneAction : ScriptAction
{
    /// <summary>Name of the scene to load.</summary>
    public new string Scene { get; set; } = "";

    /// <summary>Spawn point name without its numeric player suffix.</summary>
    public string SpawnPoint { get; set; } = "";

    public ScriptTransition Transition { get; set; } = ScriptTransition.Fade;

    public float TransitionTime { get; set; } = 1;

    public bool SpawnPlayers { get; set; }

    public bool SaveNpcs { get; set; }

    protected override void Execute()
    {
        // Scene here is the target scene's name, which hides the inherited member; base.Scene is
        // the running script scene. Only the host requests the change.
        if (!base.Scene.IsHost)
            return;
        // Spawn ids are the hashes of SpawnPoint with "0" to "3" appended, so "start" gives
        // start0, start1, start2 and start3.
        base.Scene.Stage.Request(new ChangeSceneRequest(Scene, Enumerable.Range(0, 4)
            .Select(i => Hash(SpawnPoint + i)).ToArray(), Transition, TransitionTime,
            SpawnPlayers, SaveNpcs));
    }
}

/// <summary>
/// Host-only: changes the level with players spawned; once entered, optionally moves each
/// playing player to its own locator and then runs an optional trigger.
/// </summary>
public sealed class EnterSceneAction : ScriptAction
{
    /// <summary>Name of the scene to load.</summary>
    public new string Scene { get; set; } = "";

    /// <summary>Spawn point name without its numeric player suffix.</summary>
    public string SpawnPoint { get; set; } = "";

    public ScriptTransition Transition { get; set; } = ScriptTransition.Fade;

    public float TransitionTime { get; set; } = 1;

    /// <summary>Optional locator name prefix; each player's id is appended.</summary>
    public string MoveTarget { get; set; } = "";

    public bool FacingDirection { get; set; }

    /// <summary>Optional trigger passed to each player's move event.</summary>
    public string Trigger { get; set; } = "";

    /// <summary>Applied to each moved player.</summary>
    public bool IgnoreTriggers { get; set; }

    public bool SaveNpcs { get; set; }

    /// <summary>Optional trigger run once the scene has been entered.</summary>
    public string InstantTrigger { get; set; } = "";

    protected override void Execute()
    {
        if (!base.Scene.IsHost)
            return;
        // Players are always spawned here. Entered runs once the new scene has been entered.
        base.Scene.Stage.Request(new ChangeSceneRequest(Scene, Enumerable.Range(0, 4)
            .Select(i => Hash(SpawnPoint + i)).ToArray(), Transition, TransitionTime, true, SaveNpcs, Entered));
    }

    private void Entered(ScriptScene entered)
    {
        if (MoveTarget.Length > 0)
            foreach (var player in entered.World.Session?.Players ?? [])
            {
                var avatar = player?.Playing == true ? player.Avatar : null;
                // Only ids 0 to 3 are moved, matching the four spawn points. A player with no
                // matching locator stays put.
                if (avatar is not null && player!.Id < 4
                    && entered.Places.LocatorTransform(Hash(MoveTarget + player.Id)) is { } destination)
                {
                    // An empty Trigger is passed as 0.
                    avatar.PlayEvents([new MoveAiEvent(Trigger.Length > 0 ? Hash(Trigger) : 0, 0,
                        destination.Translation, 1, FacingDirection, ScriptPlaces.Forward(destination))]);
                    avatar.IgnoresTriggers = IgnoreTriggers;
                }
            }
        if (InstantTrigger.Length > 0)
            entered.ExecuteTrigger(Hash(InstantTrigger), null, false);
    }
}
