using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Spells;
using Xunit;

namespace TelreLin.Tests.Gameplay;

/// <summary>Damage through resistances, and the statuses a hit adds, removes and reacts to.</summary>
public class DamageTests
{
    /// <summary>
    /// A spell hit both damages the target and sets statuses.
    /// </summary>
    const AttackProperties Spell = AttackProperties.Damage | AttackProperties.Status;

    /// <summary>
    /// By default the target has 200 of 200 hit points, no statuses and neutral resistances.
    /// </summary>
    static DamageTarget Target(float hitPoints = 200, ResistanceTable? table = null, StatusSet? statuses = null) =>
        new(hitPoints, 200, statuses ?? StatusSet.Empty, new Defences(table ?? ResistanceTable.Neutral));

    [Fact]
    public void FireHitIsHalvedByResistanceAndSetsTheTargetBurning()
    {
        var outcome = DamageRules.Hit(new DamageEntry(Spell, Elements.Fire, 100, 1),
            Target(table: ResistanceTable.Neutral.With(Elements.Fire, multiplier: 0.5f)));

        // 100 × 0.5 = 50 dealt, and 200 - 50 = 150 left.
        Assert.Equal(150, outcome.HitPoints);
        Assert.Equal(50, outcome.Dealt);
        Assert.True(outcome.Statuses.Has(StatusEffects.Burning));
        Assert.Equal(DamageResult.Damaged | DamageResult.Hit | DamageResult.StatusAdded, outcome.Result);
    }

    [Fact]
    public void FullyResistedHitIsDeflectedAndLeavesHitPoints()
    {
        var outcome = DamageRules.Hit(new DamageEntry(AttackProperties.Damage, Elements.Earth, 100, 1),
            Target(table: ResistanceTable.Neutral.With(Elements.Earth, multiplier: 0f)));

        Assert.Equal(200, outcome.HitPoints);
        // A multiplier of 0 deals nothing and reports only Deflected: not Hit and not Damaged.
        Assert.Equal(DamageResult.Deflected, outcome.Result);
    }

    [Fact]
    public void LightningDoublesOnTheWetThatWaterLeft()
    {
        // A status-only water hit of 0 only makes the target wet.
        var wet = DamageRules.Hit(new DamageEntry(AttackProperties.Status, Elements.Water, 0, 1), Target());
        Assert.True(wet.Statuses.Has(StatusEffects.Wet));

        var shock = DamageRules.Hit(new DamageEntry(AttackProperties.Damage, Elements.Lightning, 10, 1),
            Target(statuses: wet.Statuses));

        // 10 is doubled to 20 on the wet, and 200 - 20 = 180.
        Assert.Equal(20, shock.Dealt);
        Assert.Equal(180, shock.HitPoints);
    }

    [Fact]
    public void FireOnTheWetDriesThemInsteadOfBurning()
    {
        var wet = DamageRules.Hit(new DamageEntry(AttackProperties.Status, Elements.Water, 0, 1), Target()).Statuses;

        var outcome = DamageRules.Hit(new DamageEntry(AttackProperties.Status, Elements.Fire, 10, 1), Target(statuses: wet));

        Assert.False(outcome.Statuses.Has(StatusEffects.Wet));
        Assert.False(outcome.Statuses.Has(StatusEffects.Burning));
        Assert.True(outcome.Statuses.IsDrying);
        // The fire was spent on the water: reported as a status taken away, none added.
        Assert.Equal(DamageResult.StatusRemoved, outcome.Result);
    }

    [Fact]
    public void LifeHealsAndLiftsPoison()
    {
        var poisoned = DamageRules.Hit(new DamageEntry(AttackProperties.Status, Elements.Poison, 5, 1), Target()).Statuses;
        Assert.True(poisoned.Has(StatusEffects.Poisoned));

        var outcome = DamageRules.Hit(new DamageEntry(Spell, Elements.Life, -30, 1), Target(100, statuses: poisoned));

        // Healing is negative damage: 100 + 30 = 130, still under the 200 maximum.
        Assert.Equal(130, outcome.HitPoints);
        Assert.False(outcome.Statuses.Has(StatusEffects.Poisoned));
        Assert.True(outcome.Result.HasFlag(DamageResult.Healed));
    }

    [Fact]
    public void KillingBlowOnAFrozenTargetGibsIt()
    {
        var frozen = StatusSet.Empty.Add(StatusEffect.Create(StatusEffects.Frozen, 0, 1), Defences.None).Set;

        var outcome = DamageRules.Hit(new DamageEntry(AttackProperties.Damage, Elements.Earth, 50, 1), Target(20, statuses: frozen));

        // Earth on the frozen breaks for three times the damage.
        Assert.Equal(150, outcome.Dealt);
        Assert.True(outcome.Result.HasFlag(DamageResult.Dead | DamageResult.Gibbed));
        // Gibbing sets the hit points to this fixed value, not to 20 - 150 = -130.
        Assert.Equal(-200 - DamageRules.UnpushableMass, outcome.HitPoints);
    }

    [Fact]
    public void DeadOrImmortalTargetsAreUntouched()
    {
        var hit = new DamageEntry(Spell, Elements.Fire, 100, 1);
        // A target at 0 hit points counts as dead and takes nothing.
        Assert.Equal(DamageResult.None, DamageRules.Hit(hit, Target(0)).Result);
        Assert.Equal(DamageResult.None, DamageRules.Hit(hit, Target() with { IsImmortal = true }).Result);
        // A NaN amount is refused rather than applied.
        Assert.Throws<ArgumentOutOfRangeException>(() => DamageRules.Hit(hit with { Amount = float.NaN }, Target()));
    }

    [Fact]
    public void APiercingHitThatCostsHealthReportsPierced()
    {
        var outcome = DamageRules.Hit(new DamageEntry(AttackProperties.Damage | AttackProperties.Piercing, Elements.Earth, 50, 1), Target());

        Assert.True(outcome.Result.HasFlag(DamageResult.Pierced));
    }

    [Fact]
    public void TwoEqualHealsStackedHealNoFasterThanOne()
    {
        var heal = StatusEffect.Create(StatusEffects.Healing, -30, 1);
        var once = StatusSet.Empty.Add(heal, Defences.None).Set;
        var twice = once.Add(heal, Defences.None).Set;

        // The rate stays that of one heal when a second equal heal is added.
        Assert.Equal(once[StatusEffects.Healing].Dps, twice[StatusEffects.Healing].Dps);
    }
}
