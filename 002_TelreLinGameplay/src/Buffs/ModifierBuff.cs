using System.Numerics;

namespace TelreLin.Gameplay.Buffs;

/// <summary>
/// Multiplies or shifts a movement value.
/// </summary>
/// <param name="Ttl">Remaining/initial time, in seconds.</param>
/// <param name="Kind">Movement value being modified.</param>
/// <param name="Multiplier">Movement multiplier.</param>
/// <param name="Modifier">Additive movement modifier.</param>
/// <param name="Visual">Visual treatment.</param>
/// <param name="Color">Tint/glow color.</param>
/// <param name="Effect">Effect name.</param>
/// <seealso cref="Buff"/>
/// <seealso cref="BoostBuff"/>
public sealed record ModifierBuff(float Ttl, Modified Kind, float Multiplier, float Modifier, BuffVisual Visual = BuffVisual.None, Vector3 Color = default, string Effect = "") : Buff(Ttl, Visual, Color, Effect)
{
    /// <inheritdoc/>
    public override void Validate()
    {
        // Inherited fields are checked first, then Multiplier, then Modifier.
        base.Validate();
        // If Check throws for Multiplier, Modifier is left unchecked. Any range limit comes from
        // Check; this type adds none.
        Check(Multiplier, nameof(Multiplier));
        Check(Modifier, nameof(Modifier));
    }
}
