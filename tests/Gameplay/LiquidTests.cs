using System.Numerics;
using TelreLin.Engine.Physics;
using TelreLin.Gameplay.Liquids;
using Xunit;

namespace TelreLin.Tests.Gameplay;

/// <summary>What a liquid does to the characters in it, as the level's frame runs them.</summary>
public class LiquidTests
{
    [Fact]
    public void ACharacterInWaterOverItsHeadDrowns()
    {
        using var level = new SpellLevel();
        level.Floor();
        // A sheet of water 2 deep, over the wizard's 1.25 (radius 0.5 and half its length 1.5).
        var water = new Liquid(LiquidKind.Water, [new(-50, 2, -50), new(50, 2, -50), new(50, 2, 50), new(-50, 2, 50)], [0, 2, 1, 0, 3, 2], true, false, false);
        LevelCollision.AddLiquid(level.World.Physics, water);
        level.World.Liquids.Add(water);
        // Its centre 1.25 up stands it on the floor.
        var wizard = level.Spawn(SpellLevel.Wizard, new Vector3(0, 1.25f, 0));

        level.Run(30);

        Assert.True(wizard.IsDrowning);
        Assert.Equal(0f, wizard.HitPoints);
    }
}
