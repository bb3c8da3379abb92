/*
 * Runs script scenes that spawn entities and checks what ends up in the world. Spawned characters
 * come back at a checkpoint with the hit points they had when it was saved. A dispenser that was
 * activated passes its order and reaction mode to the agent it lets out. Physics and animated
 * props appear only while the scene is host. The first two tests go through PlayedLevel with a
 * Bestiary that maps the goblin asset path to a template; the third builds a ScriptScene directly
 * with its own asset source.
 */
using TelreLin.Engine.Scripting;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Props;
using Xunit;

namespace TelreLin.Tests.Engine;

public class ScriptSpawnTests
{
    /// <summary>
    /// The first float acts as full hit points: the 0.25 health set below comes back as 250 (0.25 ×
    /// 1000).
    /// </summary>
    static readonly CharacterTemplate Goblin = new("goblin", Factions.Evil, 1000f, 1.5f, 0.5f, 80f, 4f, 10f, ResistanceTable.Neutral);

    [Fact]
    public void SpawnedCharactersComeBackFromACheckpointWithTheirHitPoints()
    {
        var content = new ScriptTestLevel();
        // "ambush" has no condition, so it fires on the first tick and spawns two goblins tagged
        // "grunt". "mark" waits until counter "step" equals 1, then saves a checkpoint.
        string file = content.Add("camp", """
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="ambush">
                <Then><spawn type="goblin" area="camp" nr="2" id="grunt"/></Then>
              </Trigger>
              <Trigger id="mark">
                <If><counter name="step" compareMethod="equal" value="1"/></If>
                <Then><triggerCheckpoint/></Then>
              </Trigger>
            </Scene>
            """);
        var world = new GameWorld();
        var level = new PlayedLevel(content.Level(file), content, world,
            new LevelServices(Bestiary: new Bestiary().Add("data/characters/goblin", Goblin)));
        level.Start();
        // One tick is enough for "ambush" to spawn the goblins.
        level.Tick(0.02f);

        Character[] goblins = [.. world.Entities.Entities.OfType<Character>()];
        Assert.Equal(2, goblins.Length);
        Assert.All(goblins, g => Assert.Equal(ScriptScene.Hash("grunt"), g.UniqueId));
        // One goblin is left alive at a quarter of its health and the other is killed, all before
        // the checkpoint is taken.
        goblins[0].SetHealth(0.25f);
        goblins[1].SetHealth(0f);
        // Setting the counter alone saves nothing; the following tick is what lets "mark" fire and
        // take the checkpoint.
        level.Level.SetCounter(ScriptScene.Hash("step"), 1);
        level.Tick(0.02f);

        // It returns true here because a checkpoint was saved.
        Assert.True(level.RestartAtCheckpoint());

        // Only the goblin still standing at the checkpoint is back, with the hit points it had there.
        Character back = Assert.Single(world.Entities.Entities.OfType<Character>());
        // The goblin is a new instance rebuilt from the checkpoint, not the old object revived.
        Assert.NotSame(goblins[0], back);
        Assert.Equal(250f, back.HitPoints);
    }

    [Fact]
    public void AnActivatedDispenserGivesWhatItLetsOutTheScriptsOrder()
    {
        var content = new ScriptTestLevel();
        string file = content.Add("pit", """
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="open">
                <Then>
                  <spawnDispenser area="pit" types="goblin" amount="1" id="hole" active="false"/>
                  <activateDispenser id="hole" order="defend" reactTo="proximity"/>
                </Then>
              </Trigger>
            </Scene>
            """);
        var world = new GameWorld();
        var level = new PlayedLevel(content.Level(file), content, world,
            new LevelServices(Bestiary: new Bestiary().Add("data/characters/goblin",
                Goblin with { Ai = AiProfile.None with { AlertRadius = 30 } })));
        level.Start();
        // After three ticks the dispenser is expected to have let out its one goblin.
        for (int i = 0; i < 3; i++) level.Tick(0.02f);

        Agent mind = Assert.Single(world.Entities.Entities.OfType<Character>()).Mind!;
        Assert.Equal(Order.Defend, mind.Order);
        Assert.Equal(ReactTo.Proximity, mind.ReactsTo);
    }

    /// <summary>
    /// Both crate asset paths resolve to the same prop template, and every item lookup returns
    /// null.
    /// </summary>
    sealed class Props(PropTemplate prop) : IScriptAssets
    {
        public ItemTemplate? Item(string asset) => null;
        public PropTemplate? Prop(string asset) => asset is "data/physicsentities/crate" or "data/animatedprops/crate" ? prop : null;
    }

    [Fact]
    public void PropsAreSpawnedOnTheHostAlone()
    {
        var crate = new PropTemplate("crate", false, false, true, 10, 100, ResistanceTable.Neutral, PropBox.None, [], "", [], []);
        var world = new GameWorld();
        var scene = new ScriptScene(ScriptTestLevel.Read("yard", """
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="drop">
                <Then><spawnPhys object="crate" area="yard"/><spawnAnimProp object="crate" area="yard"/></Then>
              </Trigger>
            </Scene>
            """), new ScriptLevel(), ScriptRegistry.Engine(), world, assets: new Props(crate));
        scene.Enter();
        for (int i = 0; i < 2; i++) scene.Update(0.02f);
        var props = world.Entities.Entities.OfType<PhysicsProp>().ToList();
        Assert.Equal(2, props.Count);
        // Killing the first props means any living prop found afterwards can only be a fresh
        // spawn.
        props.ForEach(p => p.Kill());

        // A client runs the same trigger's actions and spawns nothing anew.
        scene.IsHost = false;
        // Running the trigger again as a client must still succeed, even though it spawns nothing.
        Assert.True(scene.Find("drop")!.Execute(null, true));
        for (int i = 0; i < 2; i++) scene.Update(0.02f);
        Assert.DoesNotContain(world.Entities.Entities.OfType<PhysicsProp>(), p => !p.IsDead);
    }
}
