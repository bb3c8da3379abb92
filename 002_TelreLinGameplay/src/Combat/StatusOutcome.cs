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
    Removed,

    /// <summary>The status took hold: the same report as <see cref="Added"/>.</summary>
    Applied = Added,

    /// <summary>The arriving status was spent on those it met (it took none of its own hold):
    /// reported as <see cref="Removed"/>.</summary>
    Refused = Removed
}
