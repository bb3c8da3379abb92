namespace TelreLin.Gameplay.Combat;

/// <summary>
/// None is zero, so a default outcome reads as countered or evaded.
/// </summary>
public enum StatusOutcome
{
    /// <summary><see cref="Character.OnStatusNegate">actively "countered"</see> or evaded by the character.</summary>
    None,

    /// <summary>The <see cref="StatusEffects"/> was added.</summary>
    Added,

    /// <summary>The <see cref="StatusEffects"/> was previously active and it was removed.</summary>
    Removed
}
