namespace TelreLin.Gameplay.Buffs;

/// <summary>Boosts the damage its wearer deals, as set by <see cref="Damage" />.</summary>
public sealed record BoostDamageBuff : Buff
{
    /// <summary>
    /// Damage is not checked here; Validate refuses a non-finite Amount or Magnitude.
    /// </summary>
    public BoostDamageBuff(float Ttl, Combat.DamageEntry Damage, BuffVisual Visual = BuffVisual.None,
        System.Numerics.Vector3 Color = default, string Effect = "") : base(Ttl, Visual, Color, Effect) =>
        this.Damage = Damage;

    /// <summary>The boost to apply.</summary>
    public Combat.DamageEntry Damage { get; init; }

    /// <inheritdoc />
    public override void Validate()
    {
        base.Validate();
        // Both Amount and Magnitude must be finite; a failure on either reports the name Damage.
        Check(Damage, nameof(Damage));
    }

    /// <summary>Splits the buff into its parts.</summary>
    public void Deconstruct(out float Ttl, out Combat.DamageEntry Damage, out BuffVisual Visual,
        out System.Numerics.Vector3 Color, out string Effect)
    {
        (Ttl, Damage, Visual, Color, Effect) = (this.Ttl, this.Damage, this.Visual, this.Color, this.Effect);
    }
}
