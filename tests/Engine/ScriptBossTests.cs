/*
 * Scripted boss fights, each run as one scene alone in an empty world through ScriptTestLevel.Run,
 * which also supplies the trigger area "gate". Each test steps the scene with Update and reads
 * level counters to see which triggers fired. The first test spawns a character boss whose health
 * feeds the bossHealth condition. The second runs a timer health bar that names an onEnd trigger,
 * and the third hits a prop boss whose only link to the script is a damage trigger.
 */
using TelreLin.Engine.Scripting;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Props;
using TelreLin.Gameplay.Spells;
using Xunit;

namespace TelreLin.Tests.Engine;

public class ScriptBossTests
{
    /// <summary>
    /// The only template in the bestiary, so the spawned character asserted below can only have
    /// come from this entry.
    /// </summary>
    static readonly CharacterTemplate Troll = new("troll", Factions.Evil, 1000f, 1.5f, 0.5f, 80f, 4f, 10f, ResistanceTable.Neutral);

    [Fact]
    public void BossHealthConditionFollowsTheSpawnedBoss()
    {
        var world = new GameWorld();
        // The bestiary has to be on the world before Run, because the "fight" trigger spawns the
        // boss from it once the scene updates.
        world.Entities.Bestiary = new Bestiary().Add("data/characters/troll", Troll);
        ScriptScene scene = ScriptTestLevel.Run("""
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="fight"><Then><spawnGenericBoss type="troll" area="gate"/></Then></Trigger>
              <Trigger id="half">
                <If><bossHealth compareMethod="less" value="0.5"/></If>
                <Then><counter name="enraged" action="set" value="1"/></Then>
              </Trigger>
            </Scene>
            """, world: world);

        // Two updates are what this test allows for the boss to exist and the fight to be running;
        // "half" must not have fired yet at full health.
        scene.Update(0.1f);
        scene.Update(0.1f);
        Character boss = Assert.Single(world.Entities.Entities.OfType<Character>());
        Assert.True(scene.Game.BossFight.IsRunning);
        Assert.Equal(0, ScriptTestLevel.Counter(scene.Level, "enraged"));

        // 0.4 is below the 0.5 that "half" compares against with compareMethod less, so its
        // counter goes from 0 to 1 within the next updates.
        boss.SetHealth(0.4f);
        scene.Update(0.1f);
        scene.Update(0.1f);

        // The tolerance is three decimal places, so the bar's normalized health must read back the
        // 0.4 set on the character.
        Assert.Equal(0.4f, scene.Game.BossFight.NormalizedHealth, 3);
        Assert.Equal(1, ScriptTestLevel.Counter(scene.Level, "enraged"));
    }

    [Fact]
    public void HealthBarTimerFiresItsEndTriggerOnce()
    {
        // "ring" has autorun false, so it runs only when the bar's onEnd names it. Its repeat true
        // would let it run more than once if it were fired again.
        ScriptScene scene = ScriptTestLevel.Run("""
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="clock">
                <Then>
                  <healthBar type="timerDecreasing" duration="1" onEnd="ring"/>
                  <activateHealthBar/>
                </Then>
              </Trigger>
              <Trigger id="ring" autorun="false" repeat="true">
                <Then><counter name="rang" action="inc" value="1"/></Then>
              </Trigger>
            </Scene>
            """);

        // Five steps of 0.1 are half of the one-second duration, so a decreasing timer shows 0.5
        // and has not ended.
        for (int i = 0; i < 5; i++) scene.Update(0.1f);
        Assert.Equal(0, ScriptTestLevel.Counter(scene.Level, "rang"));
        Assert.Equal(0.5f, scene.Game.HealthBar.Shown, 3);

        // Twenty more steps bring the total to 2.5 seconds, well past the end, which gives a
        // repeating trigger room to fire again if the end were signalled more than once.
        for (int i = 0; i < 20; i++) scene.Update(0.1f);
        // The bar ran out once; the trigger, though it may repeat, is fired for it only once.
        Assert.True(scene.Game.HealthBar.IsDone);
        Assert.Equal(1, ScriptTestLevel.Counter(scene.Level, "rang"));
    }

    [Fact]
    public void PropBossWithOnlyADamageTriggerFiresItWhenHit()
    {
        ScriptScene scene = ScriptTestLevel.Run("""
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="hurt" autorun="false" repeat="true">
                <Then><counter name="hits" action="inc" value="1"/></Then>
              </Trigger>
            </Scene>
            """);
        var statue = new PropTemplate("statue", false, false, true, 10, 100, ResistanceTable.Neutral, PropBox.None, [], "", [], []);
        // The last argument is the hash of "hurt", the trigger the prop boss runs when damaged;
        // "boss" is hashed the same way as its id.
        var boss = new PropBoss(statue, ScriptScene.Hash("boss"), 0, ScriptScene.Hash("hurt"));
        // Entering the scene creates the prop at height 1, which is why Prop is dereferenced
        // without a check below.
        boss.Enter(scene, System.Numerics.Matrix4x4.CreateTranslation(0, 1, 0));

        boss.Prop!.Damage(new DamageEntry(AttackProperties.Damage, Elements.Earth, 10, 1), null, boss.Prop.Position);
        // The hit queues the trigger; its counter only changes once the scene updates.
        scene.Update(0.1f);

        Assert.Equal(1, ScriptTestLevel.Counter(scene.Level, "hits"));
    }
}
