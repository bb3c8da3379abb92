namespace TelreLin.Game.Menu;

/// <summary>
/// An occurrence in the tome book.
/// </summary>
[Flags]
public enum TomeBookEvents : byte
{
    /// <summary>No event.</summary>
    None = 0,

    /// <summary>Done opening the book.</summary>
    Opening = 1 << 0
}
