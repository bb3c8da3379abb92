namespace TelreLin.Gameplay.Characters;

/// <summary>A notification type for the obstacles system to see whether or not a <see cref="Character"/> should react in combat when alerted.</summary>
public enum AlertMode
{
    /// <summary>Being hit by a spell.</summary>
    Discover,

    /// <summary>
    /// Discover is 0 and Danger 1 here, one lower than in the AI AlertMode, so convert between them
    /// by name.
    /// </summary>
    Danger
}
