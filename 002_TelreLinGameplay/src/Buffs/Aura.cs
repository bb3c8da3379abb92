using System.Collections.Generic;
using System.Numerics;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Buffs;

/// <summary>
///     A buff the entity <em>emits</em> rather than <em>wears</em>: it reaches those within
///     <see cref="Radius" /> that <see cref="Target" /> selects.
/// </summary>
public abstract record Aura : Buff
{
    /// <summary>
    /// Stores the values without checking them; Validate does the checks, and ActiveAura calls it
    /// before use.
    /// </summary>
    protected Aura(AuraTarget target, float ttl, float radius, IReadOnlyList<string>? spells, Factions factions,
        BuffVisual visual = BuffVisual.None, Vector3 color = default, string effect = "") : base(ttl, visual, color,
        effect)
    {
        Target = target;
        Radius = radius;
        // A null spell list becomes an empty one, so Spells is never null after construction.
        Spells = spells ?? [];
        // Stored whatever the Target; only AuraTarget.Faction makes use of it.
        Factions = factions;
    }

    /// <summary>Who is affected; see <see cref="AuraTarget" />.</summary>
    public AuraTarget Target { get; init; }

    /// <summary>How far the aura reaches.</summary>
    public float Radius { get; init; }

    /// <summary>The spells the aura carries.</summary>
    public IReadOnlyList<string> Spells { get; init; }

    /// <summary>For <see cref="AuraTarget.Faction" />, the factions it reaches. Ignored by the others.</summary>
    public Factions Factions { get; init; }

    /// <inheritdoc />
    public override void Validate()
    {
        // The base runs first, so Ttl, Effect and Visual are refused before Radius. Radius gets
        // only the finiteness check.
        base.Validate();
        Check(Radius, nameof(Radius));
    }
}

/// <summary>Love: an aura with a love effect of its own reach and duration.</summary>
public sealed record LoveAura : Aura
{
    /// <summary>
    /// Always passes an empty spell list and Factions.None to the base. Other Spells or Factions
    /// can only come from a with-expression.
    /// </summary>
    public LoveAura(AuraTarget Target, float Ttl, float Radius, float LoveRadius, float LoveTtl,
        BuffVisual Visual = BuffVisual.None, Vector3 Color = default, string Effect = "") : base(Target, Ttl, Radius,
        [], Gameplay.Characters.Factions.None, Visual, Color, Effect)
    {
        // The parameters share the property names, so "this." is needed to assign the property
        // rather than the parameter.
        this.LoveRadius = LoveRadius;
        this.LoveTtl = LoveTtl;
    }

    /// <summary>The love effect's own reach.</summary>
    public float LoveRadius { get; init; }

    /// <summary>How long the love effect lasts.</summary>
    public float LoveTtl { get; init; }

    /// <summary>Splits the aura into its parts.</summary>
    public void Deconstruct(out AuraTarget Target, out float Ttl, out float Radius, out float LoveRadius,
        out float LoveTtl, out BuffVisual Visual, out Vector3 Color, out string Effect)
    {
        (Target, Ttl, Radius, LoveRadius, LoveTtl) =
            (this.Target, this.Ttl, this.Radius, this.LoveRadius, this.LoveTtl);
        (Visual, Color, Effect) = (this.Visual, this.Color, this.Effect);
    }
}

/// <summary>Life steal: an aura that drains life.</summary>
public sealed record LifeStealAura : Aura
{
    /// <summary>
    /// Always passes an empty spell list and Factions.None to the base. Validate is inherited, so
    /// only Ttl, Effect, Visual and Radius are checked.
    /// </summary>
    public LifeStealAura(AuraTarget Target, float Ttl, float Radius, float Amount, BuffVisual Visual = BuffVisual.None,
        Vector3 Color = default, string Effect = "") : base(Target, Ttl, Radius, [], Gameplay.Characters.Factions.None,
        Visual, Color, Effect)
    {
        // "this." tells the property apart from the parameter of the same name.
        this.Amount = Amount;
    }

    /// <summary>How much life is drained.</summary>
    public float Amount { get; init; }

    /// <summary>Splits the aura into its parts.</summary>
    public void Deconstruct(out AuraTarget Target, out float Ttl, out float Radius, out float Amount,
        out BuffVisual Visual, out Vector3 Color, out string Effect)
    {
        (Target, Ttl, Radius, Amount) = (this.Target, this.Ttl, this.Radius, this.Amount);
        (Visual, Color, Effect) = (this.Visual, this.Color, this.Effect);
    }
}

/// <summary>An aura that boosts those it reaches.</summary>
public sealed record BoostAura : Aura
{
    /// <summary>
    /// Always passes an empty spell list and Factions.None to the base. Magnitude is outside what
    /// the inherited Validate checks.
    /// </summary>
    public BoostAura(AuraTarget Target, float Ttl, float Radius, float Magnitude,
        BuffVisual Visual = BuffVisual.None, Vector3 Color = default, string Effect = "") : base(Target, Ttl, Radius,
        [], Gameplay.Characters.Factions.None, Visual, Color, Effect)
    {
        // "this." tells the property apart from the parameter of the same name.
        this.Magnitude = Magnitude;
    }

    /// <summary>The strength of the boost.</summary>
    public float Magnitude { get; init; }

    /// <summary>Splits the aura into its parts.</summary>
    public void Deconstruct(out AuraTarget Target, out float Ttl, out float Radius, out float Magnitude,
        out BuffVisual Visual, out Vector3 Color, out string Effect)
    {
        (Target, Ttl, Radius, Magnitude) = (this.Target, this.Ttl, this.Radius, this.Magnitude);
        (Visual, Color, Effect) = (this.Visual, this.Color, this.Effect);
    }
}
