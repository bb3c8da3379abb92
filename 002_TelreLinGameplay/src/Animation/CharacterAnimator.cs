/*
 * Plays a character's animations through an AnimationClock and fires the current animation's timed
 * actions as normalized time passes them. GoTo and Force pick an animation through Choose, which
 * prefers equipped sets over the default and falls back to idle; GoTo cross-fades, while Force
 * restarts at once and takes the new actions right away. Update advances the clock, refreshes the
 * owner's pose, clears action marks on a loop, swaps in new actions once a cross-fade ends, then
 * runs them. The started and ended arrays run parallel to actions and are replaced together with
 * it.
 */
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Animation;

public sealed class CharacterAnimator
{
    private readonly Character owner;
    private IReadOnlyList<AnimationAction> actions = [];
    private bool[] started = [];
    private bool[] ended = [];

    public CharacterAnimator(Character owner, CharacterAnimations animations, IReadOnlyList<int>? equipped = null)
    {
        this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
        Animations = animations ?? throw new ArgumentNullException(nameof(animations));
        EquippedClasses = equipped ?? [];
        // Forcing idle puts a clip and its action list in place before the first Update.
        Force(CharacterAnimations.Idle);
    }

    public AnimationClock Clock { get; } = new();

    public string Current { get; private set; } = CharacterAnimations.Idle;

    public int CurrentSet { get; private set; }

    public IReadOnlyList<int> EquippedClasses { get; set; }

    public CharacterAnimations Animations { get; }

    public IReadOnlyList<AnimationAction> Actions => actions;

    public bool HasFinished => Clock.HasFinished;

    private void TakeActions()
    {
        var incoming = (Animations.Sets[CurrentSet] ?? Animations.DefaultSet).Find(Current)?.Actions ?? [];
        // When the list changes, each old action not marked ended gets Stop, even one that never
        // started.
        if (!ReferenceEquals(incoming, actions))
            for (var i = 0; i < actions.Count; i++)
                if (!ended[i])
                    actions[i].Stop(owner);
        actions = incoming;
        started = new bool[incoming.Count];
        ended = new bool[incoming.Count];
    }

    private void ClearMarks()
    {
        // Clearing on a loop lets every action start again in the next cycle.
        Array.Clear(started);
        Array.Clear(ended);
    }

    private void RunActions()
    {
        var time = Clock.NormalizedTime;
        for (var i = 0; i < actions.Count; i++)
        {
            var action = actions[i];
            var wasStarted = started[i];
            var isEnded = ended[i];
            var isStarted = wasStarted;
            // With Start 0.2 and End 0.5, time 0.3 runs it with first true, 0.4 runs it again, and
            // 0.6 stops it once; if time first jumps to 0.7 it still runs once, then the next
            // frame stops it.
            if (time >= action.Start && (!wasStarted || time <= action.End))
            {
                isStarted = true;
                isEnded = false;
                action.Run(owner, !started[i]);
            }
            else if (time >= action.End && wasStarted && !isEnded)
            {
                isEnded = true;
                action.Stop(owner);
            }

            if (i < actions.Count)
            {
                started[i] = isStarted;
                ended[i] = isEnded;
            }
        }
    }

    public void GoTo(string name, float blendTime)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The playing animation, matched ignoring case, is not restarted until its clip has
        // finished.
        if (string.Equals(name, Current, StringComparison.OrdinalIgnoreCase) && !Clock.HasFinished)
            return;
        var (clip, set, none) = Choose(name);
        Current = clip.Name;
        CurrentSet = set;
        Clock.ClipSpeed = clip.Speed;
        // A positive blend time on the animation beats the caller's; an idle fallback is played
        // without looping, and the actions only change in Update once the cross-fade finishes.
        Clock.CrossFade(clip.Clip, clip.BlendTime > 0 ? clip.BlendTime : blendTime, !none && clip.Loop);
    }

    // without the blend, going back to a clip over its own
    public void Force(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Unlike GoTo, the clip starts at once and its actions replace the old ones immediately.
        Clock.ClearQueue();
        var (clip, set, _) = Choose(name);
        Current = clip.Name;
        CurrentSet = set;
        Clock.ClipSpeed = clip.Speed;
        Clock.Start(clip.Clip, clip.Loop);
        TakeActions();
    }

    /// <summary>
    /// True when an equipped set or the default set has the name.
    /// </summary>
    public bool Has(string name) => !Choose(name).None;

    // the most specific set first, the default last, then idle
    private (CharacterAnimation Clip, int Set, bool None) Choose(string name)
    {
        // Equipped entries are tried in list order; indices at or below zero, past the end or
        // pointing to a null set are skipped. With Equipped [3, 1] and only set 1 holding reload,
        // reload resolves to set 1.
        foreach (var set in EquippedClasses)
        {
            CharacterAnimation? clip;
            if (set <= CharacterAnimations.Default || set >= Animations.Sets.Count ||
                (clip = Animations.Sets[set]?.Find(name)) is null)
                continue;
            return (clip, set, false);
        }

        var defaults = Animations.DefaultSet.Find(name);
        return defaults is null
            ? (Animations.DefaultSet.Find(CharacterAnimations.Idle)!, CharacterAnimations.Default, true)
            : (defaults, CharacterAnimations.Default, false);
    }

    public void Update(float dt)
    {
        var events = Clock.Update(dt);
        // The pose follows the advanced clock before any action runs.
        owner.UpdatePose();
        if (events.HasFlag(ClockEvents.Looped))
            ClearMarks();
        if (events.HasFlag(ClockEvents.CrossfadeFinished))
            TakeActions();
        RunActions();
    }
}
