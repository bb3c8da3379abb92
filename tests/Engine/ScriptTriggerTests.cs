/*
 * Runs small XML scene scripts through ScriptTestLevel and checks how triggers behave. The
 * conditions in an If block must all hold before the Then actions run, and those actions run in
 * the order written. A trigger without repeat fires only once, a delayed action waits for update
 * time to add up past its delay, and startDialog reads its position as a world point. A presence
 * count can also leave out invisible characters. Triggers are only evaluated inside Update, so a
 * counter or entity changed beforehand takes effect at the next call.
 */
using System.Numerics;
using TelreLin.Engine.Scripting;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using Xunit;

namespace TelreLin.Tests.Engine;

public class ScriptTriggerTests
{
    [Fact]
    public void TriggerFiresOnceItsAreaAndCounterHoldAndRunsItsActionsInOrder()
    {
        ScriptScene scene = ScriptTestLevel.Run("""
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="open">
                <If>
                  <idPresent area="gate" id="key"/>
                  <counter name="lever" compareMethod="equal" value="2"/>
                </If>
                <Then>
                  <counter name="door" action="set" value="5"/>
                  <counter name="door" action="inc" value="1"/>
                </Then>
              </Trigger>
            </Scene>
            """);

        // The lever counter equals 2, so the counter condition holds. No entity with the key id is
        // in the gate yet, so the Update below must leave door at 0.
        scene.Level.SetCounter(ScriptScene.Hash("lever"), 2);
        scene.Update(0.1f);
        Assert.Equal(0, ScriptTestLevel.Counter(scene.Level, "door"));

        // The key lies in the gate; the counter alone was not enough.
        var key = new BookOfMagick(scene.World.Physics, MagickType.Haste, new Vector3(2, 1, 2), immovable: true)
        {
            UniqueId = ScriptScene.Hash("key"),
        };
        // The book carries the key id at (2,1,2), which lies inside the test level's gate area. It
        // is only seen by the next Update.
        scene.World.Entities.Add(key);
        scene.Update(0.1f);

        // Set, then increased: in the other order the door would read 5.
        Assert.Equal(6, ScriptTestLevel.Counter(scene.Level, "door"));
        Assert.True(scene.Find("open")!.HasTriggered);
    }

    [Fact]
    public void TriggerDoesNotFireWhileItsCounterComparesFalse()
    {
        ScriptScene scene = ScriptTestLevel.Run("""
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="low">
                <If><counter name="lever" compareMethod="less" value="2"/></If>
                <Then><counter name="fired" action="inc" value="1"/></Then>
              </Trigger>
            </Scene>
            """);

        // The condition is lever less than 2, and 2 < 2 is false, so nothing fires.
        scene.Level.SetCounter(ScriptScene.Hash("lever"), 2);
        scene.Update(0.1f);
        Assert.Equal(0, ScriptTestLevel.Counter(scene.Level, "fired"));

        // At 1 the comparison holds. Two updates follow to show that the second one does not run
        // the actions again.
        scene.Level.SetCounter(ScriptScene.Hash("lever"), 1);
        scene.Update(0.1f);
        scene.Update(0.1f);
        // Without repeat the trigger runs once, however long its condition holds.
        Assert.Equal(1, ScriptTestLevel.Counter(scene.Level, "fired"));
    }

    [Fact]
    public void DelayedActionWaitsItsDelay()
    {
        ScriptScene scene = ScriptTestLevel.Run("""
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="later">
                <Then><counter name="bell" action="inc" value="1" delay="2"/></Then>
              </Trigger>
            </Scene>
            """);

        // The delay is 2 seconds of update time. After 1 s, and then 1.9 s in total, the action is
        // still pending. The 0.2 s step brings the total to 2.1 s, past the delay, so bell becomes
        // 1.
        scene.Update(1f);
        Assert.Equal(0, ScriptTestLevel.Counter(scene.Level, "bell"));
        scene.Update(0.9f);
        Assert.Equal(0, ScriptTestLevel.Counter(scene.Level, "bell"));
        scene.Update(0.2f);
        Assert.Equal(1, ScriptTestLevel.Counter(scene.Level, "bell"));
    }

    [Fact]
    public void StartDialogAtThreeNumbersAnchorsAtThatWorldPoint()
    {
        ScriptScene scene = ScriptTestLevel.Run("""
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="talk"><Then><startDialog dialog="hello" position="1,2,3"/></Then></Trigger>
            </Scene>
            """);

        // The trigger has no If block, so this first update fires it and queues its request on the
        // stage.
        scene.Update(0.1f);

        // TakeRequests drains the queued requests. Exactly one must be a StartDialogRequest, and
        // the three comma-separated numbers become its At point.
        var start = Assert.Single(scene.Stage.TakeRequests().OfType<StartDialogRequest>());
        Assert.Equal(new Vector3(1, 2, 3), start.At);
    }

    [Fact]
    public void PresentOfAnyLeavesOutHiddenCharactersWhenAsked()
    {
        // The world is made here and passed in, so the test can add a character to the same world
        // the scene reads.
        var world = new GameWorld();
        ScriptScene scene = ScriptTestLevel.Run("""
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="empty">
                <If><present area="gate" type="any" nr="0" compareMethod="equal" includeInvisible="false"/></If>
                <Then><counter name="clear" action="set" value="1"/></Then>
              </Trigger>
            </Scene>
            """, world: world);
        var goblin = new Character(new CharacterTemplate("goblin", Factions.Evil, 100f, 1.5f, 0.5f, 80f, 4f, 10f,
            ResistanceTable.Neutral), world.Physics, new Vector3(2, 1, 2), 1, new Random(1));
        world.Entities.Add(goblin);
        // The goblin stands at (2,1,2) inside the gate but is made invisible. With
        // includeInvisible false it is not counted, so the count is 0 and the equal comparison
        // with nr 0 holds.
        goblin.SetInvisible(10);

        scene.Update(0.1f);

        // The only one in the gate is hidden, so the gate counts as empty.
        Assert.Equal(1, ScriptTestLevel.Counter(scene.Level, "clear"));
    }
}
