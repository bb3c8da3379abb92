using TelreLin.Engine.Scripting;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using Xunit;

namespace TelreLin.Tests.Engine;

public class ScriptSpawnTests
{
    /// <summary>
    /// 1000 hit points, so a health of 0.25 is 250.
    /// </summary>
    static readonly CharacterTemplate Goblin = new("goblin", Factions.Evil, 1000f, 1.5f, 0.5f, 80f, 4f, 10f, ResistanceTable.Neutral);

    [Fact]
    public void SpawnedCharactersComeBackFromACheckpointWithTheirHitPoints()
    {
        var content = new ScriptTestLevel();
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
        // A short tick fires the ambush; both goblins carry the hash of the one id.
        level.Tick(0.02f);

        Character[] goblins = [.. world.Entities.Entities.OfType<Character>()];
        Assert.Equal(2, goblins.Length);
        Assert.All(goblins, g => Assert.Equal(ScriptScene.Hash("grunt"), g.UniqueId));
        goblins[0].SetHealth(0.25f);
        // This goblin is dead before the checkpoint is taken, so it is not brought back.
        goblins[1].SetHealth(0f);
        level.Level.SetCounter(ScriptScene.Hash("step"), 1);
        level.Tick(0.02f);

        Assert.True(level.RestartAtCheckpoint());

        // Only the goblin still standing at the checkpoint is back, with the hit points it had there.
        Character back = Assert.Single(world.Entities.Entities.OfType<Character>());
        // The goblin is made anew from the checkpoint rather than the old one kept.
        Assert.NotSame(goblins[0], back);
        // 0.25 of 1000 hit points.
        Assert.Equal(250f, back.HitPoints);
    }
}
