using TelreLin.Engine.Text;

namespace TelreLin.Engine.Dialogs;

/// <summary>
/// One open speech box: a text panel growing into view and filling with glyphs a few at a
/// time.
/// </summary>
/// <remarks>
/// Grow-out and shrink-in run at 4 units/s and 8 units/s.
/// </remarks>
public sealed class SpeechBox
{
    public const float Grow = 4;
    public const float Shrink = 8;

    public string Name { get; private set; }

    public TypingText Text { get; } = new();

    public bool ForceOnScreen { get; private set; } = true;

    public DialogAnchor Anchor { get; private set; }

    public float TimeToLive { get; private set; } = -1;

    /// <summary>
    /// The minimum size of the box.
    /// </summary>
    public (int Width, int Height) MinSize { get; private set; }

    public bool IsGrowing { get; private set; }

    /// <summary>Grown fraction, 0 (gone) to 1 (full size).</summary>
    public float Scale { get; private set; }

    public bool IsVisible => IsGrowing || Scale > 0.0001f;

    public bool IsAnimating =>
        (IsGrowing && Scale < 0.99f) ||
        (!IsGrowing && Scale > 0.0001f) ||
        !Text.IsFinished;

    public bool AdvancesByItself { get; private set; }

    /// <summary>Puts a new line into this box. If the box is still growing it keeps its size
    /// and just retypes; otherwise it grows in fresh.</summary>
    public void Fill(string text, string name,
                     (int X, int Y) minSize, bool forceOnScreen, DialogAnchor anchor,
                     float timeToLive)
    {
        ArgumentNullException.ThrowIfNull(text);

        // A box that is still growing keeps its current scale, so a refill only retypes the text.
        // A hidden or shrinking box restarts from 0 and grows in again.
        if (!IsGrowing)
        {
            Scale = 0;
        }

        (IsGrowing, ForceOnScreen, TimeToLive, AdvancesByItself, Name, MinSize, Anchor)
            = (true, forceOnScreen, timeToLive, timeToLive > 0, name, minSize, anchor);

        Text.Set(text);
    }

    /// <summary>The cue finished or cut off this box: shrink it away.</summary>
    public void Hide() => IsGrowing = false;

    /// <summary>Cuts the typing animation and size animation short.</summary>
    public void Finish()
    {
        // Unlike Snap, this also clears AdvancesByItself, so Update never reports the box as done
        // afterwards.
        Scale = IsGrowing ? 1 : 0;
        Text.Finish();
        AdvancesByItself = false;
    }

    /// <summary>Snaps the box to its resting state.</summary>
    public void Snap()
    {
        Scale = IsGrowing ? 1 : 0;
        Text.Finish();
    }

    /// <summary>
    /// Advances the size and typing animations. Returns true once the text has finished and
    /// its time-to-live has elapsed, for a box that advances by itself.
    /// </summary>
    public bool Update(float dt)
    {
        // A full grow from 0 to 1 takes 0.25 s at 4/s. A full shrink from 1 to 0 takes 0.125 s at
        // 8/s.
        Scale = IsGrowing
            ? MathF.Min(Scale + Grow * dt, 1)
            : MathF.Max(Scale - Shrink * dt, 0);

        // Typing only advances once the box is fully grown, so a shrinking box stops typing.
        if (Scale > 0.99f)
        {
            Text.Update(dt);
        }

        // Because of short-circuiting, TimeToLive only counts down after the text has finished. It
        // keeps decreasing on every later update.
        return Text.IsFinished
               && (TimeToLive -= dt) < 0f
               && AdvancesByItself;
    }
}
