/*
 * Each test builds its own SpellLevel, spawns a caster and sometimes a goblin in front of it, and
 * either casts from the element queue or calls a spell helper directly. A cast from the queue
 * takes a fixed order: conjure the elements, set CastType, call CastSpell(true), then Run the
 * level so the effect can act. After that the test reads hit points, positions or the entity list.
 * Shields, guns and blasts are driven straight through their own calls rather than the queue.
 */
using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Effects;
using Xunit;

namespace TelreLin.Tests.Gameplay;

/// <summary>A spell cast from the queue: the effect it starts and what it does to the one in its way.</summary>
public class SpellCastTests
{
    [Fact]
    public void A_fire_spray_cast_from_the_queue_burns_the_goblin_in_front()
    {
        using var level = new SpellLevel();
        var caster = level.Spawn(SpellLevel.Wizard, Vector3.Zero);
        // Three units along the caster's facing puts the goblin close enough for the spray; the
        // range test further down uses 40.
        var goblin = level.Spawn(SpellLevel.Goblin, caster.Body.Facing * 3f);

        caster.Conjure(Elements.Fire);
        caster.Conjure(Elements.Fire);
        // Choosing the cast turns the queue into the spell.
        caster.CastType = CastType.Force;
        // The cast uses up the queue: both fires are gone once the spray starts.
        caster.CastSpell(true);

        Assert.IsType<SprayEffect>(caster.CurrentSpell);
        Assert.Equal(0, caster.SpellQueue.Count);
        // Thirty frames of 1/60 s give the spray half a second of game time to reach the goblin.
        level.Run(30);
        Assert.True(goblin.HitPoints < goblin.MaxHitPoints);
        // The spray hurts only what is ahead of it and leaves the caster at full health.
        Assert.True(caster.HitPoints == caster.MaxHitPoints);
    }

    [Fact]
    public void A_rock_thrown_from_the_queue_strikes_the_goblin_in_front()
    {
        using var level = new SpellLevel();
        var caster = level.Spawn(SpellLevel.Wizard, Vector3.Zero);
        // At six units the goblin is twice as far as in the spray test, so the rock has to travel
        // before it strikes.
        var goblin = level.Spawn(SpellLevel.Goblin, caster.Body.Facing * 6f);

        caster.Conjure(Elements.Earth);
        caster.SpellPower = 1f;
        caster.CastType = CastType.Force;
        caster.CastSpell(true);

        Assert.IsType<ProjectileEffect>(caster.CurrentSpell);
        // One second of frames gives the rock time to cover the six units.
        level.Run(60);
        Assert.True(goblin.HitPoints < goblin.MaxHitPoints);
    }

    [Fact]
    public void An_arcane_beam_cast_from_the_queue_hurts_the_goblin_until_its_hold_runs_out()
    {
        using var level = new SpellLevel();
        var caster = level.Spawn(SpellLevel.Wizard, Vector3.Zero);
        var goblin = level.Spawn(SpellLevel.Goblin, caster.Body.Facing * 5f);

        caster.Conjure(Elements.Arcane);
        caster.CastType = CastType.Force;
        caster.CastSpell(true);

        var effect = Assert.IsType<BeamEffect>(caster.CurrentSpell);
        // The beam is taken before the level runs, so it can still be checked after the effect has
        // let go of it.
        var beam = effect.Beam;
        Assert.NotNull(beam);
        level.Run(60);
        Assert.True(goblin.HitPoints < goblin.MaxHitPoints);

        // HoldTime is in seconds, and multiplying by 60 turns it into frames; a hold of 2 s, for
        // example, would run 120 frames. Together with the 60 frames already run, the beam's hold
        // has then passed.
        level.Run((int)(BeamEffect.HoldTime * 60f));
        Assert.True(beam.IsDead);
        Assert.False(effect.IsActive);
    }

    [Fact]
    public void A_shield_blocks_what_crosses_its_shell_until_it_is_spent()
    {
        using var level = new SpellLevel();
        var owner = level.Spawn(SpellLevel.Wizard, Vector3.Zero);
        // The sphere is centred five units down -Z with radius 2, so its near shell sits at z =
        // -3. It is added to the entities so the level can remove it later.
        var sphere = new SpellShield(level.World.Physics, owner, ShieldShape.Sphere, new Vector3(0f, 0f, -5f),
            -Vector3.UnitZ, 2f, 100f);
        level.World.Entities.Add(sphere);
        // The wall is never added to the level; the test only uses its Blocks check.
        var wall = new SpellShield(level.World.Physics, owner, ShieldShape.Wall, new Vector3(10f, 0f, 0f),
            -Vector3.UnitZ, ShieldRules.ShieldRadius, 100f);

        Assert.True(sphere.Blocks(Vector3.Zero, new Vector3(0f, 0f, -10f), 0f, out var hit));
        // A segment from the origin toward z = -10 meets the sphere's shell at -5 + 2 = -3,
        // checked to three decimals.
        Assert.Equal(-3f, hit.Z, 3);
        // A segment along +X never comes near the sphere, which lies on -Z.
        Assert.False(sphere.Blocks(Vector3.Zero, new Vector3(5f, 0f, 0f), 0f, out _));
        // The segment runs from x = 5 to x = 15 and crosses the wall at x = 10.
        Assert.True(wall.Blocks(new Vector3(5f, 0f, 0f), new Vector3(15f, 0f, 0f), 0f, out _));

        // A spent shield lets everything through.
        sphere.Damage(new TelreLin.Gameplay.Combat.DamageEntry(TelreLin.Gameplay.Combat.AttackProperties.Damage,
            Elements.Arcane, 1000f, 1f), owner, Vector3.Zero);
        // The same segment that was blocked before now passes through.
        Assert.False(sphere.Blocks(Vector3.Zero, new Vector3(0f, 0f, -10f), 0f, out _));

        // The spent shield leaves the world, its mesh with it, while the level's floor stays.
        level.Run(120);
        // Two seconds of frames give the level time to drop the spent shield.
        Assert.DoesNotContain(sphere, level.World.Entities.Entities);
    }

    [Fact]
    public void A_spray_does_not_reach_past_its_range()
    {
        using var level = new SpellLevel();
        var caster = level.Spawn(SpellLevel.Wizard, Vector3.Zero);
        // Forty units is far beyond the three at which the spray burned the goblin in the first
        // test.
        var goblin = level.Spawn(SpellLevel.Goblin, caster.Body.Facing * 40f);

        caster.Conjure(Elements.Fire);
        caster.CastType = CastType.Force;
        caster.CastSpell(true);
        level.Run(30);

        // This queue holds only a single fire, and the goblin keeps every hit point.
        Assert.Equal(goblin.MaxHitPoints, goblin.HitPoints);
    }

    [Fact]
    public void An_empty_queue_casts_a_push_that_shoves_the_goblin_away()
    {
        using var level = new SpellLevel();
        var caster = level.Spawn(SpellLevel.Wizard, Vector3.Zero);
        // The goblin starts two units ahead and has to end up beyond 2.5 along the facing.
        var goblin = level.Spawn(SpellLevel.Goblin, caster.Body.Facing * 2f);

        caster.SpellPower = 1f;
        caster.CastType = CastType.Force;
        caster.CastSpell(true);

        Assert.IsType<PushEffect>(caster.CurrentSpell);
        level.Run(20);
        // The dot product measures how far the goblin is along the caster's facing, so sideways
        // drift does not count toward the 2.5.
        Assert.True(Vector3.Dot(goblin.Position, caster.Body.Facing) > 2.5f);
    }

    [Fact]
    public void An_endless_gun_keeps_firing()
    {
        using var level = new SpellLevel();
        var gunner = level.Spawn(SpellLevel.Wizard, Vector3.Zero);
        // Every hit fires one event group, which plays the "shot" sound.
        var hits = new EventGroup(new EventCondition(EventTrigger.Hit), [new SoundEvent("shot", 0, 1)]);
        var pistol = new Item(new ItemTemplate("pistol", WeaponClass.Pistol, Gun: new GunTemplate(20, 0, 10, 1, 0, [hits])));
        gunner.Equip(Character.WeaponSlot, pistol, "hand");

        // Firing starts right away and carries on with no further calls while the level runs.
        Guns.Begin(gunner, pistol, 1f);
        level.Run(30);

        // A clip of 0 is endless: half a second at 10 rounds a second is 5 shots or so.
        Assert.True(pistol.Shots >= 4);
    }

    [Fact]
    public void A_self_shock_ends_its_effect()
    {
        using var level = new SpellLevel();
        var caster = level.Spawn(SpellLevel.Wizard, Vector3.Zero);

        caster.Conjure(Elements.Lightning);
        caster.CastType = CastType.Self;
        caster.CastSpell(true);
        // The effect is kept so its state can be read after the level has run.
        var effect = Assert.IsType<LightningEffect>(caster.CurrentSpell);
        level.Run(5);

        // Five frames, a twelfth of a second, are enough for a self-cast shock to finish.
        Assert.False(effect.IsActive);
    }

    [Fact]
    public void A_beam_bent_back_by_a_mirror_hurts_its_own_caster()
    {
        using var level = new SpellLevel();
        // The floor lets the caster, spawned 1.25 up, settle during the 30 frames before the cast.
        level.Floor();
        var caster = level.Spawn(SpellLevel.Wizard, new Vector3(0, 1.25f, 0));
        level.Run(30);
        // A mirror 3 ahead, turned 5 degrees: the beam comes back 10 degrees off its own line,
        // too wide to detonate yet close enough to pass through the caster.
        var (sin, cos) = MathF.SinCos(MathF.PI / 36f);
        // π/36 is 5 degrees. along is half of a 10-wide edge turned by that angle, and up gives
        // the mirror a height of 5; the four corners make a quad centred three units ahead.
        Vector3 centre = new(0, 0, -3), along = new(cos * 5, 0, -sin * 5), up = new(0, 5, 0);
        // The mirror's two triangles use the reflecting material, so the beam bounces off them
        // instead of stopping.
        level.World.Physics.AddStaticMesh(Beam.ReflectMaterial,
            [centre - along, centre + along, centre + along + up, centre - along + up], [new(0, 1, 2), new(0, 2, 3)]);

        caster.Conjure(Elements.Arcane);
        caster.CastType = CastType.Force;
        caster.CastSpell(true);
        // Forty frames give the beam time to travel to the mirror and back through the caster.
        level.Run(40);

        Assert.True(caster.HitPoints < caster.MaxHitPoints);
    }

    [Fact]
    public void A_blast_falls_off_with_the_distance_to_the_edge_of_the_one_it_strikes()
    {
        using var level = new SpellLevel();
        var caster = level.Spawn(SpellLevel.Wizard, new Vector3(0, 0, 20));
        var goblin = level.Spawn(SpellLevel.Goblin, new Vector3(3, 0, 0));
        // No tick has run since the goblin was spawned, so the grid is rebuilt by hand before the
        // blast fires inside the same frame.
        level.Manager.RebuildGrid();

        // The blast has radius 6 at the origin and deals 100 earth damage. The caster stands 20
        // away on Z, outside its reach.
        Blasts.Full(level.Manager, level.World.Physics, caster, caster, 6f, Vector3.Zero,
            [new DamageEntry(AttackProperties.Damage, Elements.Earth, 100, 1)]);

        // The edge stands 3 less the goblin's radius from the blast.
        float share = BlastRules.Falloff(3f - goblin.Radius, 6f);
        // The expected hit points are the maximum less 100 times the share, to two decimals; a
        // share of 0.5, for example, would take 50 off.
        Assert.Equal(goblin.MaxHitPoints - 100 * share, goblin.HitPoints, 2);
    }
}
