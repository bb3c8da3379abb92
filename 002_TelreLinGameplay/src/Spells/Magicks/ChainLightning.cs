using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells.Effects;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>A lightning bolt from the caster that jumps from target to target.</summary>
public sealed class ChainLightning : Magick
{
    /// <summary>How far the bolt reaches.</summary>
    public const float Range = 15f;

    /// <summary>The damage the bolt deals.</summary>
    public const float Amount = 850f;

    /// <summary>What it deals.</summary>
    public static readonly IReadOnlyList<DamageEntry> Damage =
    [
        new DamageEntry(AttackProperties.Damage, Elements.Lightning, Amount, 1f),
    ];

    /// <summary>Creates the magick; a wet caster is not kept out of the bolt's jumps.</summary>
    public ChainLightning() : base(MagickType.ChainLightning, "cast_magick_direct")
    {
    }

    /// <inheritdoc />
    public override bool Execute(Character caster)
    {
        // A dry caster starts in the set and so stays out of the bolt's jumps. A wet caster starts
        // outside it.
        var soaked = caster.Statuses.Has(StatusEffects.Wet);
        // Entities are matched by identity, not by any Equals override.
        var track = new HashSet<Entity>(
            soaked ? [] : [caster],
            ReferenceEqualityComparer.Instance);
        LightningBolts.Strike(caster, caster.CastSource, caster.Body.Facing, Range, Damage,
            Spell.Of(Elements.Lightning), track);
        Sound(caster, "magick_thunderbolt");
        caster.RaiseCue(new CameraShakeCue(caster.Position, 1.5f, 0.333f));
        return true;
    }
}
