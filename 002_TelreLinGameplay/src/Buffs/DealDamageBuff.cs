namespace TelreLin.Gameplay.Buffs;

/// <summary>
///     Damage over time: its wearer takes <see cref="Damage" /> every second until <see cref="Buff.Ttl" />
///     runs out.
/// </summary>
public sealed record DealDamageBuff : Buff
{
    /// <summary>Seconds between two pulses; see <see cref="ActiveBuff.Interval" />.</summary>
    public const float Interval = 1f;

    /// <summary>
    /// Damage is not checked here; Validate does it. Pulses are Interval apart, so a Ttl of 5 gives
    /// about five pulses.
    /// </summary>
    public DealDamageBuff(float Ttl, Combat.DamageEntry Damage, BuffVisual Visual = BuffVisual.None,
        System.Numerics.Vector3 Color = default, string Effect = "") : base(Ttl, Visual, Color, Effect) =>
        this.Damage = Damage;

    /// <summary>The damage dealt each pulse.</summary>
    public Combat.DamageEntry Damage { get; init; }

    /// <inheritdoc />
    public override void Validate()
    {
        base.Validate();
        // Both Amount and Magnitude of the per-pulse entry must be finite, because each pulse
        // reapplies them.
        Check(Damage, nameof(Damage));
    }

    /// <summary>Splits the buff into its parts.</summary>
    public void Deconstruct(out float Ttl, out Combat.DamageEntry Damage, out BuffVisual Visual,
        out System.Numerics.Vector3 Color, out string Effect)
    {
        (Ttl, Damage, Visual, Color, Effect) = (this.Ttl, this.Damage, this.Visual, this.Color, this.Effect);
    }
}
