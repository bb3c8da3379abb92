using System.Threading;
namespace TelreLin.Game.Shell;

/// <summary>
/// The channel back from the drawing thread: the one thing the simulation is held
/// on still, with the TV buffers to keep from the level's one showing.
/// </summary>
public sealed class ShellSignals
{
    /// <summary>
    /// Written by the drawing thread and read by the simulation; the default 0 is never a played
    /// level's index.
    /// </summary>
    private int shown;

    /// <summary>The TV buffers already took their current picture, by the level's index</summary>
    public int Shown
    {
        get => Volatile.Read(ref shown);
        set => Volatile.Write(ref shown, value);
    }

    private volatile bool book;

    /// <summary>Whether the drawn menu is the pages of the Tome, or the board's own</summary>
    public bool Book
    {
        get => book;
        set => book = value;
    }

    /// <summary>
    /// Compared with the level index while an end-page capture is awaited; the default 0 matches no
    /// level.
    /// </summary>
    private int captured;

    /// <summary>The level whose cover pane is behind the Tome, once it was captured</summary>
    public int Captured
    {
        get => Volatile.Read(ref captured);
        set => Volatile.Write(ref captured, value);
    }
}
