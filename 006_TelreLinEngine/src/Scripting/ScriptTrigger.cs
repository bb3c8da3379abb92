using System;
using System.Collections.Generic;
using System.Linq;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// A named, repeatable scripted behaviour: when its conditions hold it fires one of several
/// alternative action sets, chosen at random. Repeat re-arms after a delay; autorun triggers
/// are executed on every update on the host.
/// </summary>
public class ScriptTrigger
{
    /// <summary>
    /// Each inner array is a set of conditions that must all hold. The trigger holds when any one
    /// set does.
    /// </summary>
    readonly ScriptCondition[][] conditions;
    readonly ScriptAction[][] variants;
    float sinceRepeat;

    internal ScriptTrigger(
        ScriptScene scene, int key, string id, bool autoRun, float repeat,
        ScriptCondition[][] conditions, ScriptAction[][] variants)
    {
        Scene = scene;
        Key = key;
        Id = id;
        AutoRun = autoRun;
        Repeat = repeat;
        this.conditions = conditions;
        this.variants = variants;
        // The arrays are stored as given. Each action is bound to this scene and trigger, and each
        // condition to the scene.
        foreach (var action in variants.SelectMany(v => v))
        {
            action.Scene = scene;
            action.Parent = this;
        }
        foreach (var condition in conditions.SelectMany(c => c))
            condition.Scene = scene;
    }

    public ScriptScene Scene { get; }
    public int Key { get; }
    public string Id { get; }
    public bool AutoRun { get; }

    /// <summary>
    /// Re-arm after this many seconds; a negative value never re-arms.
    /// </summary>
    public float Repeat { get; }

    public bool HasTriggered { get; private set; }

    /// <summary>
    /// The alternative action sets; one of them is chosen at random when the trigger fires.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<ScriptAction>> Variants => variants;

    public IReadOnlyList<IReadOnlyList<ScriptCondition>> Conditions => conditions;

    internal virtual void Update(float dt)
    {
        // This is a countdown that keeps falling below zero once re-armed.
        sinceRepeat -= dt;
        // Autorun fires only on the host, with no sender, and it still checks repeat rules and
        // conditions.
        if (AutoRun && Scene.IsHost) Execute(null, false);
        // The actions of every variant are updated, not only those of the variant that fired.
        foreach (var variant in variants)
            foreach (var action in variant)
                action.Update(dt);
    }

    /// <summary>
    /// Fires a variant if this trigger may (repeat rules and conditions observed unless
    /// ignoreConditions) and marks it as run.
    /// </summary>
    public virtual bool Execute(Character? sender, bool ignoreConditions)
    {
        // Once run, the trigger is blocked if Repeat is negative or the countdown is still above
        // zero. With Repeat 2 it can fire again after 2 seconds of updates; with Repeat 0 it can
        // fire on every call. ignoreConditions skips both checks.
        if (!ignoreConditions && HasTriggered
            && (Repeat <= -float.Epsilon || sinceRepeat >= float.Epsilon))
            return false;
        if (!ignoreConditions && !Holds(sender)) return false;
        var repeat = Repeat;
        HasTriggered = true;
        // Each firing restarts the countdown.
        sinceRepeat = repeat;
        Fire(sender);
        return true;
    }

    /// <summary>
    /// Whether any of the alternative condition sets holds for the sender; with no sets at all
    /// the trigger holds.
    /// </summary>
    public bool Holds(Character? sender)
    {
        // This starts true, so a trigger with no sets holds, and so does an empty set. If no set
        // is met, the last set's false is returned.
        bool holds = true;
        foreach (var set in conditions)
        {
            holds = true;
            foreach (var c in set)
                if (!c.IsMet(sender)) { holds = false; break; }
            if (holds) break;
        }
        return holds;
    }

    protected void Fire(Character? sender)
    {
        // A single variant draws no random number. There must be at least one variant.
        int variant = variants.Length > 1 ? Scene.Random.Next(variants.Length) : 0;
        // The scene is told which variant fired before its actions run.
        Scene.Fired(this, variant, sender);
        foreach (var action in variants[variant])
            action.OnTrigger(sender);
    }

    public void ClearDelayedActions()
    {
        foreach (var action in variants.SelectMany(v => v)) action.ClearDelayed();
    }

    /// <summary>
    /// Clears the repeat clock only.
    /// </summary>
    internal void ResetTimers() => sinceRepeat = 0f;

    /// <summary>
    /// The trigger's per-game state: run flag, repeat clock, per-variant action states, and –
    /// for interactables – the enabled flag.
    /// </summary>
    public State Save() => new(
        HasTriggered,
        sinceRepeat,
        variants.Select(v => v.Select(a => a.Save()).ToArray()).ToArray(),
        (this as ScriptInteractable)?.Enabled);

    /// <summary>
    /// Restores a saved state: run flag, repeat clock, and the action states for the
    /// prefix of variants the state covers.
    /// </summary>
    public void Load(State state)
    {
        ArgumentNullException.ThrowIfNull(state);
        (HasTriggered, sinceRepeat) = (state.HasTriggered, state.SinceRepeat);
        // Only the overlap between the saved state and the current actions is loaded. Extra saved
        // states are ignored, and extra actions keep their current state.
        for (int v = 0; v < variants.Length && v < state.Actions.Length; v++)
            for (int a = 0; a < variants[v].Length && a < state.Actions[v].Length; a++)
                variants[v][a].Load(state.Actions[v][a]);
        if (this is ScriptInteractable interactable && state.Enabled is { } enabled)
            interactable.Enabled = enabled;
    }

    /// <summary>
    /// Clears the progress (and action runs) for a scene restart.
    /// </summary>
    public void Reset()
    {
        // Enabled and delayed actions are left as they are.
        HasTriggered = false;
        sinceRepeat = 0f;
        foreach (var action in variants.SelectMany(v => v)) action.ResetRuns();
    }

    /// <summary>
    /// The per-game portion of a script trigger or interactable.
    /// </summary>
    public sealed record State(
        bool HasTriggered, float SinceRepeat, ScriptAction.State[][] Actions,
        bool? Enabled = null);
}

/// <summary>
/// A trigger bound to an interactable object: it never runs on its own and fires on
/// interaction while enabled.
/// </summary>
public sealed class ScriptInteractable : ScriptTrigger
{
    /// <summary>
    /// Repeat -1 and no conditions mean Execute fires at most once unless ignoreConditions is set.
    /// </summary>
    internal ScriptInteractable(
        ScriptScene scene, int key, string locator, bool enabled,
        ScriptAction[][] variants)
        : base(scene, key, locator, autoRun: false, -1,
            Array.Empty<ScriptCondition[]>(), variants) => Enabled = enabled;

    public bool Enabled { get; set; }

    /// <summary>
    /// Fires the trigger for an interactor if enabled.
    /// </summary>
    public void Interact(Character interactor)
    {
        // This goes through Fire directly, so it fires on every interaction while enabled and
        // never sets HasTriggered or the countdown.
        if (Enabled) Fire(interactor);
    }
}
