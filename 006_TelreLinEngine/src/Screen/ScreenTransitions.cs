using System.Numerics;

namespace TelreLin.Engine.Screen;

/// <summary>
/// The (game thread) transition effect between the game and the menu.
/// </summary>
/// <remarks>
/// Started by the menu events, then advanced by the game thread once per
/// frame. The renderer reads <see cref="Picture"/>.
/// </remarks>
public sealed class ScreenTransitions
{
    private TransitionKind kind;
    private TransitionDirection direction;
    private float amount;
    private float time;
    private Vector3 colour;

    /// <summary>
    /// Clear only resets kind; the other fields keep stale values, but Picture and Step read them
    /// only while active.
    /// </summary>
    public bool IsActive => kind != TransitionKind.None;

    /// <summary>
    /// Whether the current transition is done and the screen is covered,
    /// so the game can swap the scene behind it.
    /// </summary>
    public bool IsCovered => IsActive && direction is TransitionDirection.Out && amount >= 1;

    /// <summary>
    /// The current visual state for the renderer.
    /// </summary>
    public TransitionPicture Picture => IsActive
        ? new TransitionPicture(kind, amount, colour) : TransitionPicture.None;

    /// <summary>
    /// Fades to a screen of the given colour over the given time in seconds.
    /// </summary>
    public void Begin(TransitionKind kind, Vector3 colour, float time)
    {
        Start(kind, colour, time, TransitionDirection.Out);
    }

    /// <summary>
    /// Fades back in from a screen of the given colour over the given time.
    /// </summary>
    public void End(TransitionKind kind, Vector3 colour, float time)
    {
        Start(kind, colour, time, TransitionDirection.In);
    }

    /// <summary>
    /// Drops any transition immediately, e.g. while something else
    /// takes over the screen.
    /// </summary>
    public void Clear()
    {
        kind = TransitionKind.None;
    }

    private void Start(TransitionKind kind, Vector3 colour, float time, TransitionDirection direction)
    {
        // Colour channels are snapped to 1/255 steps, and NaN or infinity becomes 0; e.g. 0.5
        // gives round(127.5) = 128, so 128/255 ≈ 0.502.
        static float Byte(float e) => MathF.Round(
            Math.Clamp(float.IsFinite(e) ? e : 0f, 0f, 1f) * 255f) / 255f;

        // Starting with kind None acts as Clear.
        if (kind == TransitionKind.None)
        {
            Clear();
            return;
        }

        this.kind = kind;
        this.colour = new Vector3(Byte(colour.X), Byte(colour.Y), Byte(colour.Z));
        this.time = time;
        this.direction = direction;
        // A fade-out starts uncovered at 0 and a fade-in starts fully covered at 1.
        amount = direction is TransitionDirection.Out ? 0 : 1;
    }

    /// <summary>
    /// Whether the current transition has run its course, the screen
    /// covered on fade-out or gone on fade-in.
    /// </summary>
    private bool Finished => direction == TransitionDirection.Out ? amount >= 1 : amount <= 0;

    /// <summary>
    /// Advances the current transition by the given time in seconds.
    /// </summary>
    /// <returns>
    /// The direction whose last frame this was, so the caller can
    /// react to a cut-out or a finished fade-in, or <see langword="null"/>
    /// if neither happened.
    /// </returns>
    public TransitionDirection? Step(float dt)
    {
        if (!IsActive)
        {
            return null;
        }

        // Remembered so the finishing direction is reported on exactly one step, not on every
        // later one.
        var wasFinished = Finished;
        // A time of zero, below zero or not finite gives speed 1, so the fade completes in one
        // step; a negative or non-finite dt adds nothing. E.g. time 0.5 with dt 0.1 adds 0.2,
        // finishing after 5 steps.
        var speed = time > 0f && float.IsFinite(time)
            ? (float.IsFinite(dt) ? Math.Max(0f, dt) : 0f) / time
            : 1f;
        amount = Math.Clamp(
            amount + (direction is TransitionDirection.Out ? speed : -speed), 0f, 1f);

        if (wasFinished || !Finished)
        {
            return null;
        }

        // A finished fade-in ends the transition, while a finished fade-out stays active to keep
        // the screen covered.
        if (direction is TransitionDirection.In)
        {
            Clear();
        }

        return direction;
    }
}
