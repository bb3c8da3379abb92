namespace TelreLin.Gameplay.AI;

/// <summary>Used with IAgentHeuristics.OnAlert to notify that a reaction is necessary</summary>
/// <remarks>Governs <see cref="IAiState"/> reactions with pack <see cref="ReactTo">targeting</see> instructions.</remarks>
public enum AlertMode
{
    /// <summary>No alert.</summary>
    None,
    /// <summary>Default alert mode to prompt a reaction.</summary>
    Discover,
    /// <summary>In direct combat.</summary>
    Danger
}
