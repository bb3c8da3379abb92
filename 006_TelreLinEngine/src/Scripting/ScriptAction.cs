using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Gameplay.Characters;
using Character = TelreLin.Gameplay.Characters.Character;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// A single action a trigger fires.  Runs are queued and executed once their delay has
/// elapsed.
/// </summary>
public abstract class ScriptAction
{
    float countdown;
    int queued;

    protected abstract void Execute();

    /// <summary>The scene this action belongs to.</summary>
    public ScriptScene Scene { get; internal set; }

    /// <summary>The trigger that owns this action.</summary>
    public ScriptTrigger Parent { get; internal set; }

    /// <summary>Seconds between repeated runs; the first run waits this long as well.</summary>
    public float Delay { get; set; }

    /// <summary>The source node this action was translated from.</summary>
    public ScriptNode Node { get; internal set; }

    /// <summary>True when no runs are queued.</summary>
    public bool IsIdle => queued == 0;

    /// <summary>Hook for subclasses; does nothing by default.</summary>
    public virtual void Initialize() { }

    public virtual void OnTrigger(Character sender)
    {
        // Triggering while idle arms the countdown at Delay; triggering while busy only adds a run
        // and leaves the countdown alone. With Delay 2 and triggers at 0s and 1s, runs fire at 2s
        // and 4s.
        if (queued <= 0)
        {
            var delay = Delay;
            queued = 1;
            countdown = delay;
            return;
        }

        queued++;
    }

    /// <summary>
    /// Executes the queued runs whose countdown has elapsed.  The loop is bounded by the
    /// runs queued on entry, so a non-positive <see cref="Delay"/> cannot spin forever.
    /// </summary>
    public void Update(float dt)
    {
        // The countdown keeps falling while idle; arming in OnTrigger overwrites it.
        countdown -= dt;

        // Runs queued by Execute itself wait for a later Update.
        var guard = queued;
        while (countdown <= 0 && queued > 0 && guard-- > 0)
        {
            queued--;
            // Adding Delay rather than assigning it keeps any overshoot, so one long frame can
            // fire several runs: countdown 1, Delay 1, dt 2.5 fires two runs and leaves 0.5.
            countdown += Delay;
            Execute();
            Scene.Executed(this);
        }
    }

    /// <summary>Stops pending runs from firing without resetting the countdown.</summary>
    public void ClearDelayed() => queued = 0;

    /// <summary>Replays the action's effect; does nothing by default.</summary>
    public virtual void Replay() { }

    /// <summary>The per-action rest a save records on top of the countdown and queued runs; none by default.</summary>
    protected virtual object? SaveTag() => null;

    protected virtual void LoadTag(object? tag) { }

    /// <summary>Capture the countdown and the queued runs.</summary>
    public State Save() => new(countdown, queued, SaveTag());

    /// <summary>
    /// Assigns the countdown and the queued runs directly, then hands the per-action rest
    /// to <see cref="LoadTag"/>.
    /// </summary>
    public void Load(State state)
    {
        // Values are assigned as saved; nothing is re-armed or checked.
        var (countdown, queued, tag) = state;
        this.countdown = countdown;
        this.queued = queued;
        LoadTag(tag);
    }

    /// <summary>Clears the countdown and any queued runs.</summary>
    internal void ResetRuns()
    {
        countdown = 0;
        queued = 0;
    }

    /// <summary>
    /// The saved state of an action: the countdown, the queued runs, and the per-action
    /// rest in <see cref="Tag"/>.
    /// </summary>
    public readonly record struct State(float Countdown, int Queued, object? Tag);

    /// <summary>
    /// Same hash as ScriptCondition.Hash, so a name hashes alike in conditions and actions.
    /// </summary>
    protected static int Hash(string name) => LegacyStringHash.Lower(name);
}

/// <summary>
/// Placeholder for an unrecognized action tag, kept so the reference is not lost.  It
/// does nothing when executed.
/// </summary>
sealed class UnknownAction(string tag) : ScriptAction
{
    public string Tag { get; } = tag;
    protected override void Execute() { }
}
