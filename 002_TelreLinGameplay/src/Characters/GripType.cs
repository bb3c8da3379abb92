namespace TelreLin.Gameplay.Characters;

/// <summary>How a <see cref="Character"/> is manually affected by others.</summary>
public enum GripType : byte
{
    /// <summary>Can be grabbed and thrown.</summary>
    Pickup,
    /// <summary>Main solver influences target.</summary>
    Ride,
    /// <summary>Own solver is the main influence.</summary>
    Hold
}
