using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// The tutorial's state in the level: the dialog line shown right now, the hint, the disabled
/// elements and cast types, and the timer that holds its advances off.
/// </summary>
public sealed class ScriptTutorial {
    /// <summary>How long advancing is held off after a dialog line is shown.</summary>
    /// <remarks>Long enough to read, so the click that dismisses one line cannot dismiss the next.</remarks>
    public const float HoldOff = 1.0f;

    /// <summary>The elements the player is shown but may not cast.</summary>
    public Elements DisabledElements { get; private set; }

    /// <summary>
    /// A set, so disabling a cast type twice is the same as once, and enabling one that was never
    /// disabled does nothing.
    /// </summary>
    private readonly HashSet<CastType> castTypes = new();

    /// <summary>The cast types the player is shown but may not use.</summary>
    public IReadOnlySet<CastType> DisabledCastTypes => castTypes;

    /// <summary>Whether the player may still push characters.</summary>
    public bool IsPushDisabled { get; set; }

    /// <summary>Whether the world is darkened around the current dialog.</summary>
    public bool IsDark { get; set; }

    /// <summary>The hint being shown.</summary>
    public TutorialHint? Hint { get; set; }

    /// <summary>How the hint is animated.</summary>
    public HintAnimations HintAnimation { get; private set; }

    /// <summary>How long the hint has been shown.</summary>
    public float HintClock { get; private set; }

    /// <summary>
    /// Shows a hint and rewinds its clock.
    /// </summary>
    /// <param name="hint">The hint to show.</param>
    public void SetHint(TutorialHint hint) {
        // A null hint throws before anything is changed, so the old hint, animation and clock stay
        // as they were.
        this.Hint = hint ?? throw new ArgumentNullException(nameof(hint));

        // The animation is copied off the hint, and the clock is rewound so the new hint plays
        // from its start.
        HintAnimations animation = hint.Animation;
        this.HintAnimation = animation;
        this.HintClock = 0.0f;
    }

    /// <summary>The dialog line being read.</summary>
    public TutorialDialogHint? DialogHint { get; private set; }

    /// <summary>How long the current line is still held off before it can be left.</summary>
    public float Holding { get; private set; }

    /// <summary>Reads <paramref name="hint"/> out and holds its advance off.</summary>
    /// <param name="hint">The line to read.</param>
    public void Show(TutorialDialogHint hint) {
        // A null line throws before the hold-off or the darkening is touched.
        this.DialogHint = hint ?? throw new ArgumentNullException(nameof(hint));
        // Showing a line always restarts the full hold-off, even when a line is already showing.
        // For example, steps of 0.4, 0.4 and 0.3 leave 0.6, then 0.2, then 0; only after the third
        // can Close succeed.
        this.Holding = HoldOff;
        this.IsDark = true;
    }

    /// <summary>Runs down the hold-off on the line being read.</summary>
    /// <param name="dt">The seconds since the slice began.</param>
    public void Step(float dt) {
        // A NaN, infinite or negative step counts as zero. This keeps the hold-off from growing or
        // becoming NaN, and keeps the hint clock from running backward.
        float seconds = float.IsFinite(dt) ? Math.Max(0.0f, dt) : 0.0f;

        // Clamped at zero, so the `Holding > 0` test in Close is passed exactly once the time has
        // run out.
        this.Holding = Math.Max(0.0f, this.Holding - seconds);
        this.HintClock += seconds;
    }

    /// <summary>
    /// Leaves the current line and returns the trigger it carried, for the caller to fire.
    /// </summary>
    /// <returns>The trigger of the line left; or <see langword="null"/> if nothing may be left.</returns>
    public int? Close() {
        TutorialDialogHint? hint = this.DialogHint;
        // Returns null both when no line is showing and when the line is still held off, and
        // changes nothing in either case.
        if (hint is null || this.Holding > 0.0f) return null;

        this.DialogHint = null;
        this.IsDark = false;

        // A line without a trigger returns zero, not null, so the caller can tell "closed, nothing
        // to fire" from "not closed".
        return hint.Trigger;
    }

    /// <summary>Stops showing the current line without firing its trigger.</summary>
    public void Forget() {
        // Unlike Close, this works during the hold-off and clears it.
        this.DialogHint = null;
        this.IsDark = false;
        this.Holding = 0.0f;
    }

    /// <summary>Lets the player cast the element again.</summary>
    /// <param name="element">The element to enable.</param>
    public void Enable(Elements element) => this.DisabledElements &= ~element;

    /// <summary>Stops the player casting the element.</summary>
    /// <param name="element">The element to disable.</param>
    public void Disable(Elements element) => this.DisabledElements |= element;

    /// <summary>Lets the player build and cast with the type again.</summary>
    /// <param name="type">The cast type to enable.</param>
    public void Enable(CastType type) => this.castTypes.Remove(type);

    /// <summary>Stops the player building and casting with the type.</summary>
    /// <param name="type">The cast type to disable.</param>
    public void Disable(CastType type) => this.castTypes.Add(type);
}

/// <summary>A tutorial dialog line.</summary>
/// <param name="Element">The element the hint concerns, or <see cref="Elements.None"/>.</param>
/// <param name="Magick">The spell the hint concerns, or <see cref="MagickType.None"/>.</param>
/// <param name="Key">The language key of an ad-hoc hint; empty for a keyed spell or element one.</param>
/// <param name="Trigger">The trigger to run when the dialog is closed; or zero.</param>
/// <param name="Scale">An override to the dialog's scale; or <see langword="null"/>.</param>
/// <param name="Size">An override to the dialog's size; or <see langword="null"/>.</param>
public sealed record TutorialDialogHint(
    Elements Element, MagickType Magick, string Key, int Trigger,
    float? Scale, System.Numerics.Vector2? Size
);
