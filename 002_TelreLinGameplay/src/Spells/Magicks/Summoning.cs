using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Navigation;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>The summons share one birth: a bestiary "asset" dropped at a spot.</summary>
public static class Summoning
{
    /// <summary>Birth a summon; its power scales with the number of playing players.</summary>
    public static Character? Call(EntityManager manager, PhysicsWorld world, Character? master,
        string asset, Vector3 ground, Vector3 facing)
    {
        // Returns null for an unknown asset, at the 512-entity cap, or when the world is disposed
        // or mid-step.
        if (manager.Bestiary?.Find(asset) is not (var data, var animations)
            || manager.Entities.Count >= EntityManager.Capacity
            || world.IsDisposed || world.IsStepping)
            return null;

        // Power is the count of playing players, but never below 1. No session, or zero or one
        // player, gives 1.
        int power = manager.Session?.Players.Count(p => p.Playing) is > 1 and var people ? people : 1;
        // Without a master the seed is half of int.MaxValue, so every such summon rolls the same.
        int seed = (int)((master?.NextRandom() ?? 0.5) * int.MaxValue);

        // The body starts raised by half its length plus its radius above the ground point.
        var character = new Character(data, world, ground + Vector3.UnitY * (data.Length * 0.5f + data.Radius),
            power, new Random(seed), animations);

        try { manager.Add(character); }
        catch { world.Remove(character.Body.Body); throw; }

        character.Body.Face(facing);
        if (master is not null) character.Summoned(master);
        character.Mind?.SetOrder(Order.Attack, ReactTo.Attack | ReactTo.Proximity, Order.Attack, 0, -1, 0, null);

        return character;
    }

    /// <summary>Ground under a point, or the point itself when nothing is hit.</summary>
    internal static Vector3 Floor(PhysicsWorld world, Vector3 point, float above, float down)
    {
        Vector3 start = point + Vector3.UnitY * above;
        return world.CastSegment(start, start - Vector3.UnitY * down) is { } hit ? hit.Position : point;
    }
}
