using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics;
using Xunit;

namespace TelreLin.Tests.Gameplay;

/// <summary>A character on a floor, run frame by frame, moving between its states.</summary>
public class CharacterStateTests : IDisposable
{
    /// <summary>
    /// Frames are 1/60 s, so 60 frames make one second.
    /// </summary>
    const float Dt = 1 / 60f;

    /// <summary>
    /// A hit tolerance of 5 means a 10 damage hit staggers the wizard and a 3 damage hit does not.
    /// </summary>
    static readonly CharacterTemplate Wizard = new(
        "wizard", Factions.Wizard, 100f, 1f, 0.5f, 80f, 4f, 10f, ResistanceTable.Neutral, HitTolerance: 5,
        Equipment: [new EquipmentTemplate(Character.StaffSlot, "staff", Vector3.Zero, new ItemTemplate("staff", WeaponClass.Staff))]);

    readonly PhysicsWorld world = new();
    readonly EntityManager manager = new();
    readonly Character wizard;

    public CharacterStateTests()
    {
        // Two triangles make a 100 by 100 floor at height 0.
        world.AddStaticMesh(0, [new(-50, 0, -50), new(50, 0, -50), new(50, 0, 50), new(-50, 0, 50)], [new(0, 2, 1), new(0, 3, 2)]);
        // Short clips, so a hit or a landing is over within a few frames.
        static CharacterAnimation Clip(string name, bool loop = false) =>
            new(name, new AnimationClip(name, 0.2f), 1f, 0.05f, loop, []);
        var animations = new CharacterAnimations([new AnimationSet([
            Clip("idle", true), Clip("move_walk", true), Clip("hit"), Clip("die0"), Clip("cast_self"),
            Clip("move_jump_begin"), Clip("move_jump_mid", true), Clip("move_jump_end"), Clip("cast_charge"),
            Clip("cast_force_projectile")])]);
        // He starts 1 above the floor. The 30 frames let him land and settle into Idle before each
        // test.
        wizard = new Character(Wizard, world, new Vector3(0, 1, 0), 1, new Random(1), animations) { IsPlayer = true };
        manager.Add(wizard);
        Run(30);
    }

    public void Dispose() => world.Dispose();

    /// <summary>The level's frame, as GameWorld.Tick runs it: the body steps with the world, then the character reads the result and thinks (with no liquid here, it has nothing to wade in).</summary>
    void Run(int frames)
    {
        for (var i = 0; i < frames; i++)
        {
            wizard.PrepareStep();
            wizard.Body.BeforeStep(Dt);
            world.Step(Dt);
            wizard.ApplyPhysics(wizard.Body.AfterStep());
            manager.Update(Dt);
        }
    }

    [Fact]
    public void IdleWalksAndStopsAgain()
    {
        Assert.Same(CharacterStates.Idle, wizard.State);

        wizard.Steer(Vector3.UnitX, true);
        Run(10);
        Assert.Same(CharacterStates.Move, wizard.State);
        Assert.True(wizard.IsPlaying("move_walk"));
        Assert.True(wizard.Position.X > 0.1f);

        wizard.Steer(Vector3.Zero, true);
        Run(10);
        Assert.Same(CharacterStates.Idle, wizard.State);
    }

    [Fact]
    public void QueuedSelfCastEntersTheCastStateAndReturnsToIdle()
    {
        wizard.Conjure(Elements.Life);
        Assert.True(wizard.PressCast(CastType.Self));
        Run(1);
        Assert.Same(CharacterStates.Cast, wizard.State);
        Assert.True(wizard.IsPlaying("cast_self"));

        wizard.ReleaseCast(CastType.Self);
        // 60 frames are one second, well past the 0.2 s cast clip.
        Run(60);
        Assert.Same(CharacterStates.Idle, wizard.State);
        Assert.Equal(CastType.None, wizard.CastType);
    }

    [Fact]
    public void ForceProjectileChargesWhileHeldAndCastsOnRelease()
    {
        var cues = new List<AnimationCue>();
        wizard.Cue += (_, cue) => cues.Add(cue);
        wizard.Conjure(Elements.Earth);
        Assert.True(wizard.PressCast(CastType.Force));
        Run(1);
        Assert.Same(CharacterStates.Charge, wizard.State);
        Assert.Contains(cues, c => c is SoundCue { Cue: "spell_projectile_precharge" });

        // The power follows the charge clip's 0.2 s, and is full once it has played.
        Run(6);
        // After 6 more frames (0.1 s), the charge is part way through its 0.2 s clip.
        Assert.InRange(wizard.SpellPower, 0.1f, 0.9f);
        // Twelve more frames make 0.3 s in all, past the clip's end.
        Run(12);
        Assert.Equal(1f, wizard.SpellPower);
        Assert.Contains(cues, c => c is SoundCue { Cue: "spell_projectile_charge_loop" });

        wizard.ReleaseCast(CastType.Force);
        Run(1);
        Assert.Same(CharacterStates.Cast, wizard.State);
        Assert.Contains(cues, c => c is SoundStopCue { Cue: "spell_projectile_charge_loop" });
    }

    [Fact]
    public void HitAboveToleranceStaggersThenRecovers()
    {
        wizard.Damage(new DamageEntry(AttackProperties.Damage, Elements.Earth, 10, 1), null, wizard.Position);
        Run(1);
        Assert.Same(CharacterStates.Hit, wizard.State);
        // 100 - 10 = 90.
        Assert.Equal(90, wizard.HitPoints);

        Run(30);
        Assert.Same(CharacterStates.Idle, wizard.State);
    }

    [Fact]
    public void HitWithinToleranceDoesNotStagger()
    {
        wizard.Damage(new DamageEntry(AttackProperties.Damage, Elements.Earth, 3, 1), null, wizard.Position);
        Run(1);
        Assert.Same(CharacterStates.Idle, wizard.State);
        // 100 - 3 = 97, and 3 is within the tolerance of 5.
        Assert.Equal(97, wizard.HitPoints);
    }

    [Fact]
    public void LethalHitKillsAndNothingLeavesDeath()
    {
        wizard.Damage(new DamageEntry(AttackProperties.Damage, Elements.Earth, 500, 1), null, wizard.Position);
        Run(1);
        Assert.Same(CharacterStates.Dead, wizard.State);
        // The Dead state starts at once, but IsDead waits for the death clip.
        Assert.False(wizard.IsDead);

        // The death clip plays out before the character counts as dead.
        wizard.Steer(Vector3.UnitX, true);
        // Steering during death must not take the character out of Dead.
        Run(30);
        Assert.True(wizard.IsDead);
        Assert.Same(CharacterStates.Dead, wizard.State);
    }

    [Fact]
    public void JumpFliesUntilTheGroundThenLands()
    {
        // A jump to 3 along X at 45 degrees; the landing is checked within 2 to 4.
        Assert.True(wizard.Jump(new Vector3(3, 0, 0), MathF.PI / 4));
        Run(1);
        Assert.Same(CharacterStates.Jump, wizard.State);

        Run(5);
        Assert.Same(CharacterStates.Jump, wizard.State);
        Assert.False(wizard.Body.IsTouchingGround);

        Run(120);
        Assert.Same(CharacterStates.Idle, wizard.State);
        Assert.InRange(wizard.Position.X, 2f, 4f);
        // Leaving the air passes through Land before Idle.
        Assert.Same(CharacterStates.Land, wizard.PreviousState);
    }
}
