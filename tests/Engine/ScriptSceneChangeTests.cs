/*
 * Levels of several scenes played through PlayedLevel, with scenes served from ScriptTestLevel by
 * file. Counters live on the level rather than the scene, so they carry across scene changes and
 * into checkpoints. Whether a trigger has fired is also kept when a scene is left and re-entered.
 * A checkpoint snapshots the counters and fired flags for RestartAtCheckpoint to bring back. A
 * faded change enters the next scene only after its fade out has run.
 */
using TelreLin.Engine.Scripting;
using TelreLin.Gameplay;
using Xunit;

namespace TelreLin.Tests.Engine;

public class ScriptSceneChangeTests
{
    [Fact]
    public void SceneChangeCarriesTheLevelStateAcross()
    {
        // The content holds the scenes by file path; Add returns that path, and Level lists the
        // paths with the level starting in the first.
        var content = new ScriptTestLevel();
        string a = content.Add("a", """
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="go">
                <Then>
                  <counter name="visits" action="inc" value="1"/>
                  <changeScene scene="b" transition="none"/>
                </Then>
              </Trigger>
            </Scene>
            """);
        string b = content.Add("b", """
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="back">
                <If><counter name="visits" compareMethod="equal" value="1"/></If>
                <Then>
                  <counter name="seen" action="set" value="1"/>
                  <changeScene scene="a" transition="none"/>
                </Then>
              </Trigger>
            </Scene>
            """);
        var level = new PlayedLevel(content.Level(a, b), content, new GameWorld());

        // Start enters "a"; the first tick fires "go", raising visits to 1 and moving to "b"
        // within the same tick, since the transition is none.
        level.Start();
        level.Tick(0.1f);
        Assert.Equal(ScriptScene.Hash("b"), level.Current!.Key);
        // Within these ticks "back" sees visits at 1, sets "seen" and returns to "a".
        level.Tick(0.1f);
        level.Tick(0.1f);

        // Back in a: the counter b read was a's, and a's trigger, fired before, did not run again.
        Assert.Equal(ScriptScene.Hash("a"), level.Current!.Key);
        Assert.Equal(1, ScriptTestLevel.Counter(level.Level, "seen"));
        Assert.Equal(1, ScriptTestLevel.Counter(level.Level, "visits"));
        // The change back is reported as a request naming both scenes by hash, taken from the
        // level after the ticks.
        Assert.Contains(level.TakeRequests(), r => r is SceneChangedRequest { From: var from, To: var to }
            && from == ScriptScene.Hash("b") && to == ScriptScene.Hash("a"));
    }

    [Fact]
    public void CheckpointSavesTheStateAndRestartBringsItBack()
    {
        var content = new ScriptTestLevel();
        string file = content.Add("vault", """
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="mark">
                <If><counter name="step" compareMethod="equal" value="1"/></If>
                <Then>
                  <counter name="coins" action="set" value="3"/>
                  <triggerCheckpoint saveToDisk="false"/>
                </Then>
              </Trigger>
              <Trigger id="spend">
                <If><counter name="step" compareMethod="equal" value="2"/></If>
                <Then><counter name="coins" action="set" value="0"/></Then>
              </Trigger>
            </Scene>
            """);
        var level = new PlayedLevel(content.Level(file), content, new GameWorld());
        level.Start();

        // The counter is set straight on the level, so "mark" fires on the next tick: coins become
        // 3 and a checkpoint is taken without writing to disk.
        level.Level.SetCounter(ScriptScene.Hash("step"), 1);
        level.Tick(0.1f);
        Assert.NotNull(level.Checkpoint);
        // Step 2 lets "spend" clear the coins after the checkpoint, giving the restore something
        // to undo.
        level.Level.SetCounter(ScriptScene.Hash("step"), 2);
        level.Tick(0.1f);
        Assert.Equal(0, ScriptTestLevel.Counter(level.Level, "coins"));

        // True because a checkpoint exists; the state goes back to the snapshot taken by "mark".
        Assert.True(level.RestartAtCheckpoint());

        // The counters are back where the checkpoint found them, and "spend", unfired then, fires again.
        Assert.Equal(3, ScriptTestLevel.Counter(level.Level, "coins"));
        Assert.Equal(1, ScriptTestLevel.Counter(level.Level, "step"));
        Assert.False(level.Current!.Scripts.Find("spend")!.HasTriggered);
        // "spend" is unfired again, so the same step value makes it clear the coins a second time.
        level.Level.SetCounter(ScriptScene.Hash("step"), 2);
        level.Tick(0.1f);
        Assert.Equal(0, ScriptTestLevel.Counter(level.Level, "coins"));
    }
    [Fact]
    public void FadedSceneChangeWaitsForItsFadeOut()
    {
        var content = new ScriptTestLevel();
        string a = content.Add("a", """
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="go"><Then><changeScene scene="b" transition="fade" transitionTime="1"/></Then></Trigger>
            </Scene>
            """);
        string b = content.Add("b", """
            <Scene><Model>levels/test/model</Model></Scene>
            """);
        var level = new PlayedLevel(content.Level(a, b), content, new GameWorld());
        level.Start();

        // Half a second fires "go" and starts a one-second fade out, still in "a".
        level.Tick(0.5f);
        Assert.Equal(ScriptScene.Hash("a"), level.Current!.Key);
        Assert.Equal(new SceneTransition(ScriptTransition.Fade, 1f, Out: true), level.Level.Stage.Transition);

        // The ticks now total 1.1 seconds, past the one-second fade out, so "b" is entered.
        level.Tick(0.6f);
        // Entered once the fade out ran out; the same fade then plays in.
        Assert.Equal(ScriptScene.Hash("b"), level.Current!.Key);
        Assert.Equal(new SceneTransition(ScriptTransition.Fade, 1f, Out: false), level.Level.Stage.Transition);
    }

    [Fact]
    public void IgnoredTriggersStartOverWhenTheCheckpointIsRestored()
    {
        var content = new ScriptTestLevel();
        string file = content.Add("hall", """
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="door">
                <Then><counter name="opened" action="inc" value="1"/></Then>
              </Trigger>
              <Trigger id="mark">
                <If><counter name="opened" compareMethod="equal" value="1"/></If>
                <Then><triggerCheckpoint ignore="door"/></Then>
              </Trigger>
            </Scene>
            """);
        // "door" has no condition and fires first, which is what lets "mark" see opened at 1.
        var level = new PlayedLevel(content.Level(file), content, new GameWorld());
        level.Start();
        level.Tick(0.1f);
        level.Tick(0.1f);
        Assert.True(level.Current!.Scripts.Find("door")!.HasTriggered);
        // No saveToDisk attribute was given on this checkpoint, and the request asks for a save to
        // disk.
        Assert.Contains(level.TakeRequests(), r => r is CheckpointRequest { SaveToDisk: true });

        // The counters return to opened at 1. "door" is listed in ignore, so it comes back unfired
        // while "mark" stays fired.
        Assert.True(level.RestartAtCheckpoint());

        // "door" had fired before the mark, but it is ignored, so it is unfired again and runs anew.
        Assert.False(level.Current!.Scripts.Find("door")!.HasTriggered);
        Assert.True(level.Current!.Scripts.Find("mark")!.HasTriggered);
        // "door" runs anew, taking opened from the restored 1 to 2.
        level.Tick(0.1f);
        Assert.Equal(2, ScriptTestLevel.Counter(level.Level, "opened"));
    }
}
