using System.Numerics;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.AI.Fuzzy;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics;
using Xunit;

namespace TelreLin.Tests.Gameplay;

/// <summary>A goblin's mind weighing its abilities, written as the profiles' fuzzy formulas, against a wizard.</summary>
public class AgentTests : IDisposable
{
    static readonly CharacterTemplate Wizard = new(
        "wizard", Factions.Wizard, 100f, 1f, 0.5f, 80f, 4f, 10f, ResistanceTable.Neutral);

    static readonly CharacterTemplate Goblin = Wizard with { Id = "goblin", Factions = Factions.Evil };

    static readonly CharacterTemplate Sentry = Goblin with { Ai = AiProfile.None with { AlertRadius = 30 } };

    // Melee peaks at arm's length; the fire spell at range; the shock only against the wet.
    static readonly AbilityTemplate[] Abilities =
    [
        new MeleeAbility(0, AbilityTarget.Enemy, FuzzyExpression.Parse("DistanceLinear(0, 4)"), ["attack_melee0"], 0, 2, 1, [], false),
        new CastSpellAbility(0, AbilityTarget.Enemy, FuzzyExpression.Parse("DistanceLinear(2, 22)"), ["cast_force"],
            2, 20, 1, 1, 1, CastType.Force, [Elements.Fire, Elements.Fire]),
        new CastSpellAbility(0, AbilityTarget.Enemy, FuzzyExpression.Parse("3 * HasStatus(Wet) - 1"), ["cast_force"],
            0, 20, 1, 1, 1, CastType.Force, [Elements.Lightning]),
        new CastSpellAbility(0, AbilityTarget.Self, FuzzyExpression.Parse("0.5"), ["cast_self"],
            0, 20, 1, 1, 1, CastType.Self, [Elements.Life]),
    ];

    readonly PhysicsWorld world = new();
    readonly EntityManager manager = new();
    readonly Character goblin, wizard;
    readonly Agent agent;

    public AgentTests()
    {
        goblin = new Character(Goblin, world, Vector3.Zero, 1, new Random(1));
        wizard = new Character(Wizard, world, new Vector3(0, 0, -2), 1, new Random(1));
        manager.Add(goblin);
        manager.Add(wizard);
        agent = new Agent(goblin, AiProfile.None with { AlertRadius = 30, DistanceWeight = 1, Abilities = Abilities });
    }

    public void Dispose() => world.Dispose();

    NpcAbility Choose(Entity target)
    {
        var args = new FuzzyArguments(goblin, target, agent.AlertRadius);
        Assert.True(agent.ChooseAbility(in args, out var ability) > 0);
        return ability;
    }

    [Fact]
    public void CloseEnemyIsStruckAndAFarOneIsShotAt()
    {
        Assert.IsType<MeleeBehaviour>(Choose(wizard));

        wizard.Body.Body.Position = new Vector3(0, 0, -12);
        var spell = Assert.IsType<CastSpellBehaviour>(Choose(wizard));
        Assert.Equal([Elements.Fire, Elements.Fire], spell.Spell.Elements);
    }

    [Fact]
    public void AWetEnemyDrawsTheShock()
    {
        wizard.Body.Body.Position = new Vector3(0, 0, -12);
        wizard.Damage(new DamageEntry(AttackProperties.Status, Elements.Water, 0, 1), null, wizard.Position);
        Assert.True(wizard.Statuses.Has(StatusEffects.Wet));

        var spell = Assert.IsType<CastSpellBehaviour>(Choose(wizard));
        Assert.Equal([Elements.Lightning], spell.Spell.Elements);
    }

    [Fact]
    public void AnAbilityForItselfIsNotAimedAtAnEnemy()
    {
        // Weighed against itself, only the self cast suits.
        var spell = Assert.IsType<CastSpellBehaviour>(Choose(goblin));
        Assert.Equal(CastType.Self, spell.Spell.CastType);
    }

    [Fact]
    public void TheEnemyIsChosenAsTargetWithItsAbility()
    {
        // A friendly goblin nearer than the wizard is passed over, and the wizard's worth (its
        // nearness and the melee's 1) beats the goblin's own self cast (0.5).
        manager.Add(new Character(Goblin, world, new Vector3(1, 0, 0), 1, new Random(2)));
        manager.RebuildGrid();

        Assert.True(agent.ChooseTarget(out var target, out var ability) > float.MinValue);
        Assert.Same(wizard, target);
        Assert.IsType<MeleeBehaviour>(ability);
    }

    [Fact]
    public void AQueueNoAbilityMatchesIsRecoveredWithTheLastSpell()
    {
        wizard.Body.Body.Position = new Vector3(0, 0, -12);
        manager.RebuildGrid();
        Assert.True(agent.ChooseTarget(out _, out var ability) > 0);
        Assert.IsType<CastSpellBehaviour>(ability);

        // Earth is in no ability's word, so only the recovery fits: the last spell's cast, cut to
        // what is queued.
        goblin.Conjure(Elements.Earth);
        var recovery = Assert.IsType<SpellRecovery>(Choose(wizard));
        Assert.Equal([Elements.Earth], recovery.Spell.Elements);
        Assert.Equal(CastType.Force, recovery.Spell.CastType);
    }

    [Fact]
    public void AGripFromBehindTakesHoldOnlyAtTheTargetsBack()
    {
        var grip = NpcAbility.For(new GripAbility(0, AbilityTarget.Enemy, FuzzyExpression.Parse("1"), [],
            0, 3, 1, 200, "", FromBehind: true, Zombie: false), 0);
        Assert.IsType<GripFromBehindBehaviour>(grip);
        agent.AddTarget(wizard, grip);

        wizard.Body.Face(Vector3.UnitZ);
        Assert.False(grip.Execute(agent));
        Assert.False(wizard.IsGripped);

        // Turned away, the wizard has no stumble clip to be ridden with, so he is held.
        wizard.Body.Face(-Vector3.UnitZ);
        Assert.True(grip.Execute(agent));
        Assert.Same(wizard, goblin.GrippedCharacter);
        Assert.Equal(GripType.Hold, goblin.GripType);
    }

    [Fact]
    public void AZombieGripPlaysItsPickupBeforeItsHold()
    {
        var grip = NpcAbility.For(new GripAbility(0, AbilityTarget.Enemy, FuzzyExpression.Parse("1"), ["pickup", "hold"],
            0, 3, 1, 200, "", FromBehind: false, Zombie: true), 0);
        agent.AddTarget(wizard, grip);

        Assert.True(grip.Execute(agent));
        Assert.Equal("pickup", goblin.NextAttackAnimation);
    }

    [Fact]
    public void AnAlarmedAgentPutsItsIdleCharacterIntoTheAlarmState()
    {
        using var level = new SpellLevel();
        level.Floor();
        var animations = new CharacterAnimations([new AnimationSet([
            new("idle", new AnimationClip("idle", 0.2f), 1f, 0.05f, true, []),
            new("spec_alert1", new AnimationClip("spec_alert1", 0.2f), 1f, 0.05f, false, [])])]);
        var sentry = new Character(Goblin with { Ai = AiProfile.None with { AlertRadius = 30 } }, level.World.Physics,
            new Vector3(0, 1, 0), 1, new Random(1), animations);
        level.Manager.Add(sentry);
        level.Run(10);
        Assert.Same(CharacterStates.Idle, sentry.State);

        // A sentry that attacks whoever comes near is alarmed by the wizard.
        sentry.Mind!.SetOrder(Order.Idle, ReactTo.Proximity, Order.Attack);
        level.Spawn(SpellLevel.Wizard, new Vector3(0, 1.25f, -5));
        level.Run(1);

        Assert.Same(CharacterStates.Alarm, sentry.State);
        Assert.True(sentry.IsPlaying("spec_alert1"));
    }

    [Fact]
    public void FormulasReadTheirVariablesAndRefuseUnknownNames()
    {
        var args = new FuzzyArguments(goblin, wizard, 30);
        Assert.Equal(0.75f, FuzzyExpression.Parse("(DistanceLinear(0, 8) + self.IsOnGround) / 2 - IsEthereal").Value(args), 3);
        Assert.Throws<FormatException>(() => FuzzyExpression.Parse("Nearness(3)"));
        Assert.Throws<FormatException>(() => FuzzyExpression.Parse("HasStatus(Sad)").Value(args));
    }

    [Fact]
    public void AReversingLoopReplaysItsEventsBackwards()
    {
        using var level = new SpellLevel();
        level.Floor();
        var sentry = level.Spawn(Sentry, new Vector3(0, 1, 0));
        level.Run(10);
        var at = sentry.Position;
        var fired = new List<int>();
        sentry.Mind!.Triggered += (_, trigger) => fired.Add(trigger);
        sentry.Mind.SetOrder(Order.Idle, events: [
            new MoveAiEvent(1, 0.1f, at), new MoveAiEvent(2, 0.1f, at), new MoveAiEvent(3, 0.1f, at),
            new MoveAiEvent(4, 0.1f, at), new LoopAiEvent(0, 0f, Reverse: true)]);

        level.Run(240);

        Assert.Equal([1, 2, 3, 4, 4, 3, 2, 1], fired.Take(8));
    }

    sealed class Post(Vector3 min, Vector3 max, Vector3 locator) : IAiPlaces
    {
        public Vector3? Locator(int id) => id == 5 ? locator : null;
        public Vector3? ClosestInArea(int id, Vector3 point) => id == 5 ? Vector3.Clamp(point, min, max) : null;
    }

    [Fact]
    public void ADefenderInsideItsAreaStaysPut()
    {
        using var level = new SpellLevel();
        level.Floor();
        // Area 5 is 6 across round the sentry; its locator lies 10 away, outside it.
        level.Manager.Places = new Post(new Vector3(-3, -1, -3), new Vector3(3, 5, 3), new Vector3(0, 0, 10));
        var sentry = level.Spawn(Sentry, new Vector3(0, 1, 0));
        level.Run(10);
        var start = sentry.Position;
        sentry.Mind!.TargetArea = 5;
        sentry.Mind.SetOrder(Order.Defend);

        level.Run(120);

        Assert.True(Vector3.Distance(start with { Y = 0 }, sentry.Position with { Y = 0 }) < 0.5f, $"{sentry.Position}");
    }
}
