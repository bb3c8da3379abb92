/*
 * The tests either fill the queue with a book sequence and call Boost, which turns the queue into
 * a magick that CastSpell then executes, or they call MagickEffects.For(type).Execute(caster)
 * directly. Execute returns whether the magick went off. Each test then runs its own level and
 * looks at entities, the time multiplier or the caster's position. Teleport and tornado get nav
 * meshes built by hand, since the bare level has none.
 */
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Navigation;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Magicks;
using Xunit;

namespace TelreLin.Tests.Gameplay;

/// <summary>Magicks: recognised from the element sequence in the queue, then cast.</summary>
public class SpellMagickTests
{
    /// <summary>
    /// Five elements make the full sequence; Take(3) of it serves as the unfinished prefix.
    /// </summary>
    private static readonly Elements[] Enchantment =
        [Elements.Life, Elements.Fire, Elements.Lightning, Elements.Fire, Elements.Life];

    [Fact]
    public void A_recognised_sequence_becomes_the_magick_and_casting_it_executes_it()
    {
        using var level = new SpellLevel();
        var caster = level.Spawn(SpellLevel.Wizard, System.Numerics.Vector3.Zero);
        foreach (var element in Enchantment)
            caster.Conjure(element);

        // Boost is the step that checks the queue against the book and, on a match, sets CastType
        // to Magick.
        caster.Boost();

        Assert.Equal(CastType.Magick, caster.CastType);
        Assert.Equal(MagickType.PerformanceEnchantment, caster.Spell.Magick);
        // Casting with CastType set to Magick executes the enchantment, which sets IsEnchanted on
        // the caster.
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
        // A prefix that matches nothing leaves all three conjured entries in the queue.
        Assert.Equal(3, caster.SpellQueue.Count);
    }

    [Fact]
    public void Every_sequence_in_the_book_is_recognised_as_its_own_magick_and_every_magick_can_be_cast()
    {
        foreach (var (magick, sequence) in MagickBook.Sequences)
        {
            // Spell.Of turns each element of the book sequence back into a queue entry, so the
            // test checks a round trip: every sequence is recognised as its own magick, and the
            // effect For returns reports that same type.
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
        // The goblin, of the evil faction, stands six units east as the target.
        var goblin = level.Spawn(SpellLevel.Goblin, new System.Numerics.Vector3(6f, 0f, 0f));
        // The friend is a second wizard of the caster's own faction, six units west, and must come
        // through untouched.
        var friend = level.Spawn(SpellLevel.Wizard, new System.Numerics.Vector3(-6f, 0f, 0f));

        Assert.True(MagickEffects.For(MagickType.JudgementSpray).Execute(caster));
        // After two seconds the volley has hit the foe and left the level.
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

        // The first warp goes off. After a second of frames the manager's time multiplier has
        // dropped below 1, and while it still runs a second Execute returns false.
        Assert.True(warp.Execute(caster));
        level.Run(60);
        Assert.True(level.Manager.TimeMultiplier < 1f);
        Assert.False(warp.Execute(caster));
    }

    [Fact]
    public void Teleport_lands_on_walkable_ground_not_in_the_water_ahead()
    {
        using var level = new SpellLevel();
        level.Floor();
        var caster = level.Spawn(SpellLevel.Wizard, System.Numerics.Vector3.Zero);
        // Water where the blink would land (10 ahead along -Z), dry ground 4 to the side.
        NavTriangle Face(ushort a, ushort b, ushort c, NavMovement movement) =>
            new(a, b, c, NavTriangle.None, NavTriangle.None, NavTriangle.None, 1, 1, 1, movement);
        // The first two triangles are water, covering x from -2 to 2 and z from -12 to -8, ten
        // units ahead along -Z. The other two are walkable ground from x 4 to 8 at the same depth.
        // No triangle has neighbours.
        level.Manager.NavMesh = new NavMesh(new NavSurface(
            [new(-2, 1, -12), new(2, 1, -12), new(2, 1, -8), new(-2, 1, -8), new(4, 1, -12), new(8, 1, -12), new(8, 1, -8), new(4, 1, -8)],
            [Face(0, 2, 1, NavMovement.Water), Face(0, 3, 2, NavMovement.Water), Face(4, 6, 5, NavMovement.Default), Face(4, 7, 6, NavMovement.Default)]));

        Assert.True(MagickEffects.For(MagickType.Teleport).Execute(caster));

        // The caster lands within the dry square's x range of 4 to 8, with 0.1 of slack on each
        // side.
        Assert.InRange(caster.Position.X, 3.9f, 8.1f);
    }

    [Fact]
    public void An_egg_killed_by_a_script_leaves_the_level_and_hatches_nothing()
    {
        using var level = new SpellLevel();
        // The egg is added directly, with no character involved, so the check below on Character
        // also rules out a hatchling.
        var egg = new ElementalEgg(level.World.Physics, System.Numerics.Vector3.Zero, -System.Numerics.Vector3.UnitZ);
        level.Manager.Add(egg);

        egg.Kill();
        // One frame is enough for the manager to drop the killed egg.
        level.Run(1);

        Assert.DoesNotContain(egg, level.Manager.Entities);
        Assert.DoesNotContain(level.Manager.Entities, e => e is Character);
    }

    [Fact]
    public void Tornado_pushed_on_a_nav_mesh_walks_away_from_the_push()
    {
        using var level = new SpellLevel();
        // One wide triangle of floor, so the road found is a single straight leg.
        level.Manager.NavMesh = new NavMesh(new NavSurface([new(0, 0, 0), new(40, 0, 40), new(40, 0, 0)],
            [new NavTriangle(0, 1, 2, NavTriangle.None, NavTriangle.None, NavTriangle.None, 1, 1, 1, NavMovement.Default)]));
        // Facing -Z, the caster sets the tornado down at (25, 0, 5).
        var caster = level.Spawn(SpellLevel.Wizard, new System.Numerics.Vector3(25f, 0f, 9f));
        // Execute sets the storm down and adds exactly one Whirlwind to the entities.
        Assert.True(MagickEffects.For(MagickType.Tornado).Execute(caster));
        var storm = Assert.Single(level.Manager.Entities.OfType<Whirlwind>());
        var start = storm.Position;

        // The push comes from one unit west of the storm, so it drives it east, along +X.
        storm.Impulse(start - System.Numerics.Vector3.UnitX, 0f, 1f, 1f);
        level.Run(30);

        // Straight east along the leg found, instead of dropping it and wandering off.
        var moved = storm.Position - start;
        // A gain of more than 1 on X with under 0.01 of drift on Z shows the storm followed the
        // single straight leg.
        Assert.True(moved.X > 1f && MathF.Abs(moved.Z) < 0.01f, $"moved {moved}");
    }
}
