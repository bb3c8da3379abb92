namespace TelreLin.Gameplay.Buffs;

/// <summary>Changes how the wearer takes damage, as set by <see cref="Resistance" />.</summary>
public sealed record ResistanceBuff : Buff
{
    public ResistanceBuff(float Ttl, Combat.Resistance Resistance, BuffVisual Visual = BuffVisual.None,
        System.Numerics.Vector3 Color = default, string Effect = "") : base(Ttl, Visual, Color, Effect) =>
        this.Resistance = Resistance;

    /// <summary>How the damage plays out against the wearer from here.</summary>
    public Combat.Resistance Resistance { get; init; }

    /// <inheritdoc />
    public override void Validate()
    {
        base.Validate();
        // Multiplier and Modifier are checked separately, but a failure on either reports the name
        // Resistance.
        Check(Resistance.Multiplier, nameof(Resistance));
        Check(Resistance.Modifier, nameof(Resistance));
    }

    /// <summary>Splits the buff into its parts.</summary>
    public void Deconstruct(out float Ttl, out Combat.Resistance Resistance, out BuffVisual Visual,
        out System.Numerics.Vector3 Color, out string Effect)
    {
        (Ttl, Resistance, Visual, Color, Effect) =
            (this.Ttl, this.Resistance, this.Visual, this.Color, this.Effect);
    }
}
