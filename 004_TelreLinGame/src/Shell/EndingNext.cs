namespace TelreLin.Game.Shell;

/// <summary>
/// What an ending screen leads to when every player has seen it.
/// </summary>
public enum EndingNext : byte
{
    /// <summary>Back to the shell.</summary>
    None,

    /// <summary>The next chapter.</summary>
    NextChapter,

    /// <summary>The chapter starts again.</summary>
    Restart,
}
