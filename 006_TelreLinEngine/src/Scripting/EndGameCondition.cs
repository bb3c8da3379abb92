namespace TelreLin.Engine.Scripting;

/// <summary>
/// How a level ends. A script's <c>endGame</c> names one of <see cref="Win"/>, <see cref="WinCue"/>,
/// <see cref="Loss"/>, <see cref="Loss2"/> or <see cref="Loss3"/>; the shell shows it as the outcome
/// of the same value: a victory, a completed level, a defeat (the chapter restarts) or a failed
/// level (the story goes on without its end page).
/// </summary>
public enum EndGameCondition
{
    /// <summary>The level is won.</summary>
    Win,

    /// <summary>The level is won, with its words and fanfare.</summary>
    Victory = Win,

    /// <summary>The level is done and the story goes on.</summary>
    WinCue,

    /// <summary>The level is completed.</summary>
    LevelCompleted = WinCue,

    /// <summary>The players are beaten and the chapter starts again.</summary>
    Loss,

    /// <summary>The players are beaten.</summary>
    Defeated = Loss,

    /// <summary>The last avatar is lost: a defeat, as <see cref="Loss"/>.</summary>
    Loss3 = Loss,

    /// <summary>The level is lost but the story goes on, without the end page.</summary>
    Loss2,

    /// <summary>The level is failed; the screen darkens slowly before the next chapter.</summary>
    LevelFailed = Loss2,
}
