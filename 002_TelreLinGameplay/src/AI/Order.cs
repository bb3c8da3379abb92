namespace TelreLin.Gameplay.AI;

/// <summary>The general state of a NPC <see cref="Agent">driver</see>. Sent by <see cref="Group"/>s.</summary>
public enum Order
{
    /// <summary>
    /// None is the zero value, so an unset order reads as None rather than Idle.
    /// </summary>
    None,
    /// <summary>Free.</summary>
    Idle,
    /// <summary>Aggressive.</summary>
    Attack,
    /// <summary>Stay within <see cref="Limit"/>.</summary>
    Defend,
    /// <summary>Only in reaction.</summary>
    Flee,
    /// <summary>Idle to move around more freely with <see cref="Limit"/>.</summary>
    Wander,
    /// <summary>Move around without <see cref="Limit"/>.</summary>
    Panic,
    /// <summary>Go to the order's target area (the level scripts' default reaction).</summary>
    Goto,
}
