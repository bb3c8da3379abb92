namespace TelreLin.Content.Magicka;

/// <summary>
/// How a character may move, and what a navigation mesh triangle allows. The bits are the
/// navigation's movement bits, so the engine converts one to the other with a cast.
/// </summary>
[Flags]
public enum MovementProperties : byte
{
    Default = 0,
    Water = 1 << 0,
    Jump = 1 << 1,
    Fly = 1 << 2,
    /// <summary>Walks through walls and characters; a character with it is a ghost.</summary>
    Ghost = 1 << 3,
    Dynamic = 1 << 7,
    All = 0xFF,
}
