using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Characters;

/// <summary>
/// A shield that protects only its owning <see cref="Character"/> (C#
/// <c>Shields</c>/<c>Bubbles</c> <c>Character</c> path: elemental shields such as
/// FireShield/ColdShield/LightningShield, <c>Invulnerable</c>, <c>KnockbackShield</c>
/// and <c>WeatherShield</c>, plus the GroundPound armor and Bash/DoomStorm knockback
/// shields).
/// Distinct from the party-wide spell areas (PowerShield/PhysicalShield/AreaPhysical):
/// these follow one caster, can be killed by dispel/time, and typically react to damage
/// and shield-breaking hits.
/// </summary>
public interface ISelfShield
{
    /// <summary>
    /// This flag is the only liveness signal the interface defines. Callers have nothing else to
    /// tell a spent shield from a working one.
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    /// A solid shield that stops the target (and projectiles) at ground/entity contact
    /// (C# Shield.IsSolid: GroundPound).
    /// </summary>
    bool IsSolid { get; }

    /// <summary>True for MagickaBubble (self or target bubbles): players steer to stay
    /// contained, knockback is dampened, and only bubbles respond to Drain charges.</summary>
    bool IsBubble => false;

    /// <summary>
    /// Lets the shield react to a hit before it is applied (e.g. an elemental shield of the
    /// opposing element dissipates). Returns how the attack was handled.
    /// </summary>
    DamageResult Absorb(Character owner, ref DamageEntry damage, Entity? attacker, System.Numerics.Vector3 attackPosition);

    /// <summary>
    /// Consumes <paramref name="amount"/> of shield strength to neutralise elemental damage
    /// over time (C# ElementalShield.ActAsShield: burns, leakage ticks). Returns how much
    /// damage was pushed back; the owner loses that much from the tick.
    /// </summary>
    float AbsorbOverTime(float amount, Spells.Elements element);

    /// <summary>
    /// The owner is passed on every call, as in Absorb, so the interface needs no stored link to
    /// it. dt drives time-based state, such as the expiry by time described on the type.
    /// </summary>
    void Update(Character owner, float dt);
}
