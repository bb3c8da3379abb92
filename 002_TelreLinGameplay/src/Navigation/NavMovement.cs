namespace TelreLin.Gameplay.Navigation;

/// <summary>The capabilities of character movement of a <see cref="Character"/> that also governs <see cref="Agent"/> pathfinding.</summary>
[Flags]
public enum NavMovement : byte
{
    Default = 0,
    Water = 1 << 0,
    Jump = 1 << 1,
    Fly = 1 << 2,
    /// <summary>
    /// All is 0xFF, which already includes Dynamic at 1 &lt;&lt; 7.
    /// </summary>
    All = 0xFF,
    Dynamic = 1 << 7
}
