namespace TelreLin.Gameplay.Characters;

/// <summary>How a <see cref="Character"/> is manually affected by others.</summary>
public enum GripType : byte
{
    /// <summary>Can be grabbed and thrown.</summary>
    Pickup,
    /// <summary>Main solver influences target.</summary>
    Ride,
    /// <summary>Own solver is the main influence.</summary>
    Hold,
    /// <summary>Fixed to the gripper's grip bone and carried with it.</summary>
    Bind,
    /// <summary>No grip kind: losing such a grip on the ground just drops.</summary>
    None
}
