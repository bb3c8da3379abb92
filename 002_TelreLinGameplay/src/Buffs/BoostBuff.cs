using System.Numerics;

namespace TelreLin.Gameplay.Buffs;

/// <summary>
/// Speeds a body up.
/// </summary>
/// <param name="Ttl">Remaining/initial time, in seconds.</param>
/// <param name="Amount">Boost delta.</param>
/// <param name="Visual">Visual treatment.</param>
/// <param name="Color">Tint/glow color.</param>
/// <param name="Effect">Effect name.</param>
/// <seealso cref="Buff"/>
/// <seealso cref="ModifierBuff"/>
public sealed record BoostBuff(float Ttl, float Amount, BuffVisual Visual = BuffVisual.None, Vector3 Color = default, string Effect = "") : Buff(Ttl, Visual, Color, Effect)
{
    /// <inheritdoc/>
    public override void Validate()
    {
        // Inherited fields are checked first; Amount is checked only after base.Validate returns.
        base.Validate();
        // Any range limit on Amount comes from Check; this type adds none.
        Check(Amount, nameof(Amount));
    }
}
