using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Magicks;
using Xunit;

namespace TelreLin.Tests.Gameplay;

/// <summary>Magicks: recognised from the element sequence in the queue, then cast.</summary>
public class SpellMagickTests
{
    private static readonly Elements[] Enchantment =
        [Elements.Life, Elements.Fire, Elements.Lightning, Elements.Fire, Elements.Life];

    [Fact]
    public void A_recognised_sequence_becomes_the_magick_and_casting_it_executes_it()
    {
        using var level = new SpellLevel();
        var caster = level.Spawn(SpellLevel.Wizard, System.Numerics.Vector3.Zero);
        foreach (var element in Enchantment)
            caster.Conjure(element);

        caster.Boost();

        Assert.Equal(CastType.Magick, caster.CastType);
        Assert.Equal(MagickType.PerformanceEnchantment, caster.Spell.Magick);
        caster.CastSpell(true);
        Assert.True(caster.IsEnchanted);
    }

    [Fact]
    public void An_unfinished_sequence_is_no_magick()
    {
        using var level = new SpellLevel();
        var caster = level.Spawn(SpellLevel.Wizard, System.Numerics.Vector3.Zero);
        foreach (var element in Enchantment.Take(3))
            caster.Conjure(element);

        caster.Boost();

        Assert.Equal(CastType.None, caster.CastType);
        Assert.Equal(3, caster.SpellQueue.Count);
    }

    [Fact]
    public void Every_sequence_in_the_book_is_recognised_as_its_own_magick_and_every_magick_can_be_cast()
    {
        foreach (var (magick, sequence) in MagickBook.Sequences)
        {
            var queue = sequence.Select(Spell.Of).ToList();
            Assert.Equal(magick, MagickBook.Recognize(queue));
            Assert.Equal(magick, MagickEffects.For(magick).Type);
        }
    }

    [Fact]
    public void Judgement_spray_sends_its_shards_into_the_foe_and_spares_a_friend()
    {
        using var level = new SpellLevel();
        var caster = level.Spawn(SpellLevel.Wizard, System.Numerics.Vector3.Zero);
        var goblin = level.Spawn(SpellLevel.Goblin, new System.Numerics.Vector3(6f, 0f, 0f));
        var friend = level.Spawn(SpellLevel.Wizard, new System.Numerics.Vector3(-6f, 0f, 0f));

        Assert.True(MagickEffects.For(MagickType.JudgementSpray).Execute(caster));
        level.Run(120);

        Assert.True(goblin.HitPoints < goblin.MaxHitPoints);
        Assert.Equal(friend.MaxHitPoints, friend.HitPoints);
        Assert.DoesNotContain(level.Manager.Entities, e => e is JudgementVolley);
    }

    [Fact]
    public void Time_warp_slows_the_level_and_a_second_one_fails_while_it_runs()
    {
        using var level = new SpellLevel();
        var caster = level.Spawn(SpellLevel.Wizard, System.Numerics.Vector3.Zero);
        var warp = MagickEffects.For(MagickType.TimeWarp);

        Assert.True(warp.Execute(caster));
        level.Run(60);
        Assert.True(level.Manager.TimeMultiplier < 1f);
        Assert.False(warp.Execute(caster));
    }
}
