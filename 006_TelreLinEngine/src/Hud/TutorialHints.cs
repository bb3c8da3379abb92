using Microsoft.Xna.Framework;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Scripting;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Hud;

/// <summary>The tutorial hints and the screen's darkness, worked out apart from the world they are drawn over.</summary>
public sealed class TutorialHints
{
    /// <summary>How quickly the darkness and the hints fade, in full fades per second.</summary>
    public const float FadeRate = 4f;

    /// <summary>How dark the screen has got, 0 to 1, which the world goes down in so the hints read.</summary>
    public float Dark { get; private set; }

    /// <summary>The hint that is fading out or in now, so one goes before the next is drawn.</summary>
    public TutorialHint Shown { get; private set; }

    /// <summary>How far along <see cref="Shown"/>'s fade it is, 0 to 1.</summary>
    public float HintAlpha { get; private set; }

    private TutorialDialogHint dialog;

    /// <summary>What the wizard is saying, where that box shows it.</summary>
    public TutorialDialogHint Dialog => dialog;

    /// <summary>How far along its fade in <see cref="Dialog"/> is, 0 to 1.</summary>
    public float DialogAlpha { get; private set; }

    /// <summary>Move the darkness and the hints along one frame.</summary>
    /// <param name="dt">How long the frame took, in seconds.</param>
    /// <param name="tutorial">The script's tutorial state to follow.</param>
    /// <remarks>
    /// Only <see cref="ScriptTutorial.Hint"/>, <see cref="ScriptTutorial.DialogHint"/> and
    /// <see cref="ScriptTutorial.IsDark"/> are read.
    /// </remarks>
    public void Step(float dt, ScriptTutorial tutorial)
    {
        ArgumentNullException.ThrowIfNull(tutorial);
        // A negative or non-finite dt moves nothing. At dt = 0.05, fade is 0.2, so a full fade
        // takes 0.25 s.
        float fade = FadeRate * (float.IsFinite(dt) ? Math.Max(0f, dt) : 0f);
        Dark = Math.Clamp(Dark + (tutorial.IsDark ? fade : -fade), 0f, 1f);

        // Fades a hint out before the next one appears, rather than cutting
        // to it. Only a different hint waits behind this, so the same one
        // again does not blank.
        if (!Same(tutorial.Hint, Shown) && HintAlpha <= 0f)
        {
            Shown = tutorial.Hint;
        }
        // Also fades down when the hint goes away altogether; Shown turns null only once HintAlpha
        // has reached 0.
        if (!Same(tutorial.Hint, Shown))
        {
            HintAlpha = Math.Max(0f, HintAlpha - fade);
        }
        else if (Shown is not null)
        {
            // With nothing shown, HintAlpha stays at 0.
            HintAlpha = Math.Min(1f, HintAlpha + fade);
        }

        // The dialog hint fades in again from nothing whenever it changes.
        if (!ReferenceEquals(tutorial.DialogHint, dialog))
        {
            dialog = tutorial.DialogHint;
            DialogAlpha = 0f;
        }
        if (dialog is not null)
        {
            DialogAlpha = Math.Min(1f, DialogAlpha + fade);
        }
    }

    /// <summary>
    /// Null-safe, so two nulls match. Only Key and ForController count, so a hint that differs only
    /// in Position keeps the old one's Position.
    /// </summary>
    private static bool Same(TutorialHint a, TutorialHint b) =>
        a?.Key == b?.Key && a?.ForController == b?.ForController;

    /// <summary>The localisation key for a hint, which is a different one for the keyboard and the controller.</summary>
    public static string HintKey(TutorialHint hint, bool pad)
    {
        ArgumentNullException.ThrowIfNull(hint);
        // Only controller hints get a suffix: Key + "_pad" with a pad, Key + "_key" without.
        return hint.ForController ? hint.Key + (pad ? "_pad" : "_key") : hint.Key;
    }

    /// <summary>
    /// The localisation key for a single element's message: <c>#element_</c>
    /// followed by the element's lower-case name.
    /// </summary>
    /// <remarks>
    /// <see langword="null"/> for <see cref="Elements.None"/>, for
    /// <see cref="Elements.All"/> and for two or more elements at once.
    /// </remarks>
    public static string ElementKey(Elements element) =>
        element != Elements.None && element != Elements.All &&
        (element & (element - 1)) == 0
            ? "#element_" + element.ToString().ToLowerInvariant()
            : null;

    /// <summary>What to draw the world with and which hint to write over that, or <see langword="null"/> when nothing shows.</summary>
    public TutorialPicture? Picture(System.Func<string, string> text, bool pad,
                                    ScriptTutorial tutorial = null, string letters = "")
    {
        ArgumentNullException.ThrowIfNull(text);
        // A picture still comes back while a dialog is set, even at DialogAlpha 0.
        if (Dark <= 0f && (Shown is null || HintAlpha <= 0f) && dialog is null)
        {
            return null;
        }

        string message = null;
        TutorialHint hint = Shown;
        // A hint still fading out keeps its text until HintAlpha reaches 0.
        if (hint is not null && HintAlpha > 0f)
        {
            message = text(HintKey(hint, pad));
        }

        // The element message stacks above the speech when the dialog hint
        // names an element.
        string dialogMessage = null;
        TutorialDialogHint lesson = dialog;
        if (lesson is not null)
        {
            dialogMessage = text(lesson.Key);
            if (ElementKey(lesson.Element) is { } key)
            {
                dialogMessage = text(key) + "\n\n" + dialogMessage;
            }
        }

        return new TutorialPicture(
            Dark,
            message,
            hint?.Position ?? HintPosition.BottomRight,
            HintAlpha,
            dialogMessage,
            dialog?.Element ?? Elements.None,
            dialog?.Magick ?? MagickType.None,
            DialogAlpha,
            dialog?.Scale ?? 1f,
            dialog?.Size is { } size ? new Vector2(size.X, size.Y) : null)
        {
            // Without a tutorial there is no clip, and its clock reads 0.
            Clip = tutorial?.HintAnimation ?? HintAnimations.None,
            ClipTime = tutorial?.HintClock ?? 0f,
            Pad = pad,
            Letters = letters
        };
    }
}
