namespace TelreLin.Gameplay.AI;

/// <summary>Used to group NPC's together by how they react.</summary>
/// <remarks>Based on shared <see cref="IAgentHeuristics">world view</see>.</remarks>
[Flags]
public enum ReactTo
{
    /// <summary>Do not react or follow group instructions.</summary>
    None = 0,

    /// <summary>React to being attacked independently.</summary>
    Attack = 0x1,

    /// <summary>React to aggro of nearby characters.</summary>
    Proximity = 0x2,

    /// <summary>React to characters weaker than oneself (the level scripts' clone wizards).</summary>
    WeakerThan = 0x4,
}
