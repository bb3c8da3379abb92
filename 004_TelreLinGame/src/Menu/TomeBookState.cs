namespace TelreLin.Game.Menu;

/// <summary>
/// States of the tome book.
/// </summary>
public enum TomeBookState : byte
{
    /// <summary>The book is closed.</summary>
    Closed,

    /// <summary>Opening the book.</summary>
    Opening,

    /// <summary>The book is open.</summary>
    Open,

    /// <summary>Riffling the book forward.</summary>
    RiffleForward,

    /// <summary>Riffling the book backward.</summary>
    RiffleBackward
}
