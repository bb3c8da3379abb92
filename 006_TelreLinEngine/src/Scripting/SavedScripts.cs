namespace TelreLin.Engine.Scripting;

using System;
using System.Collections.Generic;
using System.Linq;
using TelreLin.Gameplay.Characters;

/// <summary>
/// A scene's scripts on disk: every <see cref="ScriptScene.Snapshot"/> carries.
/// </summary>
/// <param name="Triggers">Where the triggers stood.</param>
/// <param name="Log">The actions that have run, in order, each as its trigger's key then its variant and step.</param>
/// <param name="Parts">Where the scene's own scenery stood and hung, keyed by name, positional.</param>
public sealed record SavedScripts(
    Dictionary<int, SavedTrigger> Triggers,
    List<int[]> Log,
    List<ScenePart.State> Parts)
{
    /// <summary>
    /// Takes the picture of a snapshot.
    /// </summary>
    /// <param name="snapshot">The snapshot to save.</param>
    /// <returns>The picture, on disk.</returns>
    public static SavedScripts Of(ScriptScene.Snapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        return new SavedScripts(
            snapshot.Triggers.ToDictionary(p => p.Key, p => SavedTrigger.Of(p.Value)),
            [.. snapshot.Log.Select(Place)],
            [.. snapshot.Parts]);
    }

    /// <summary>
    /// Reads an action back as a place in its trigger.
    /// </summary>
    /// <param name="action">An action of the scene's live scripts.</param>
    /// <returns>Trigger, variant, step.</returns>
    private static int[] Place(ScriptAction action)
    {
        var variants = action.Parent.Variants;

        // The match is by reference, so two equal actions at different steps still get their own
        // places.
        for (var v = 0; v < variants.Count; v++)
        {
            for (var s = 0; s < variants[v].Count; s++)
            {
                if (ReferenceEquals(variants[v][s], action))
                {
                    // For example, the third step of the second variant of trigger 7 is saved as
                    // [7, 1, 2].
                    return [action.Parent.Key, v, s];
                }
            }
        }

        // Throwing here stops the save from holding an entry that could never be read back.
        throw new InvalidOperationException("a logged action is not among its trigger's");
    }

    /// <summary>
    /// Puts the picture back together, against the scene's triggers as they are now.
    /// </summary>
    /// <param name="scene">The scene, loaded.</param>
    /// <returns>The snapshot, or <c>null</c> if the file is out of step with the script.</returns>
    public ScriptScene.Snapshot? Resolve(ScriptScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);

        // Each log entry gives exactly one action, or the method returns early, so the log's count
        // is the capacity needed.
        var actions = new List<ScriptAction>(Log.Count);

        foreach (var entry in Log)
        {
            // Every entry must be exactly trigger, variant and step. One bad entry rejects the
            // whole snapshot rather than restoring part of the log.
            if ((entry is null) || (entry.Length != 3))
            {
                return null;
            }

            var trigger = scene.Find(entry[0]);
            var variant = entry[1];
            var step = entry[2];

            // A variant or step that falls outside the trigger as it is now loaded means the
            // scripts changed since the save.
            if ((trigger is null) || (variant < 0) || (variant >= trigger.Variants.Count) ||
                (step < 0) || (step >= trigger.Variants[variant].Count))
            {
                return null;
            }

            actions.Add(trigger.Variants[variant][step]);
        }

        // Saved states for triggers that no longer exist also reject the save. Loaded triggers
        // with no saved state are simply absent from the dictionary.
        if (Triggers.Keys.Any(k => scene.Find(k) is null))
        {
            return null;
        }

        return new ScriptScene.Snapshot(
            Triggers.ToDictionary(p => p.Key, p => p.Value.Resolve()),
            actions,
            [.. Parts]);
    }
}

/// <summary>
/// A trigger's running state on disk.
/// </summary>
/// <param name="HasTriggered">Whether it has gone.</param>
/// <param name="SinceRepeat">How long has run since it went.</param>
/// <param name="Actions">Their state, by variant and step.</param>
/// <param name="Enabled">Its override of being off, if it has one.</param>
public sealed record SavedTrigger(
    bool HasTriggered,
    float SinceRepeat,
    SavedAction[][] Actions,
    bool? Enabled)
{
    /// <summary>
    /// Takes the picture of a state.
    /// </summary>
    /// <param name="state">The state to save.</param>
    /// <returns>The picture, on disk.</returns>
    public static SavedTrigger Of(ScriptTrigger.State state)
    {
        ArgumentNullException.ThrowIfNull(state);

        return new SavedTrigger(
            state.HasTriggered,
            state.SinceRepeat,
            [.. state.Actions.Select(v => v.Select(SavedAction.Of).ToArray())],
            state.Enabled);
    }

    /// <summary>
    /// Puts the picture back together.
    /// </summary>
    /// <returns>The state.</returns>
    public ScriptTrigger.State Resolve() => new(
        HasTriggered,
        SinceRepeat,
        [.. Actions.Select(v => v.Select(a => a.Resolve()).ToArray())],
        Enabled);
}

/// <summary>
/// An action's state on disk.
/// </summary>
/// <param name="Countdown">The time it has left.</param>
/// <param name="Queued">What has come and gone.</param>
/// <param name="HitPoints">What came across, exactly, where that is what it is.</param>
/// <param name="Senders">How many it is still to throw. Rebuilt, not listed.</param>
public sealed record SavedAction(
    float Countdown,
    int Queued,
    List<float>? HitPoints = null,
    int? Senders = null)
{
    /// <summary>
    /// Takes the picture of a state.
    /// </summary>
    /// <param name="state">The state to save.</param>
    /// <returns>The picture, on disk.</returns>
    public static SavedAction Of(ScriptAction.State state)
    {
        // Characters are not saved, only how many there were. A float list is kept whole.
        return state.Tag switch
        {
            List<float> hp => new SavedAction(state.Countdown, state.Queued, [.. hp]),
            IEnumerable<Character> characters => new SavedAction(state.Countdown, state.Queued, Senders: characters.Count()),
            _ => new SavedAction(state.Countdown, state.Queued),
        };
    }

    /// <summary>
    /// Puts the picture back together, against the action's script.
    /// </summary>
    /// <returns>The state.</returns>
    public ScriptAction.State Resolve()
    {
        // HitPoints wins when both are set. Senders becomes a list of that many nulls, and a
        // negative count becomes an empty list.
        return new ScriptAction.State(
            Countdown,
            Queued,
            HitPoints is not null ? new List<float>(HitPoints) : Senders.HasValue ? Enumerable.Repeat<Character?>(null, Math.Max(0, Senders.Value)).ToList() : null);
    }
}
