using System.Numerics;
using TelreLin.Engine.Scripting;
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

        scene.Level.SetCounter(ScriptScene.Hash("lever"), 2);
        scene.Update(0.1f);
        Assert.Equal(0, ScriptTestLevel.Counter(scene.Level, "door"));

        // The key lies in the gate; the counter alone was not enough.
        var key = new BookOfMagick(scene.World.Physics, MagickType.Haste, new Vector3(2, 1, 2), immovable: true)
        {
            UniqueId = ScriptScene.Hash("key"),
        };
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

        scene.Level.SetCounter(ScriptScene.Hash("lever"), 2);
        scene.Update(0.1f);
        Assert.Equal(0, ScriptTestLevel.Counter(scene.Level, "fired"));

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

        scene.Update(1f);
        Assert.Equal(0, ScriptTestLevel.Counter(scene.Level, "bell"));
        scene.Update(0.9f);
        Assert.Equal(0, ScriptTestLevel.Counter(scene.Level, "bell"));
        scene.Update(0.2f);
        Assert.Equal(1, ScriptTestLevel.Counter(scene.Level, "bell"));
    }
}
