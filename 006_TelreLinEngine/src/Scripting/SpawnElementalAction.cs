using System.Numerics;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells.Magicks;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Lays an elemental egg in an area (<c>&lt;spawnElemental area="..." proximity="5"/&gt;</c>), as the
/// summon-elemental magick does: the element that strikes it hardest, or a player standing near it,
/// decides the elemental it hatches.
/// </summary>
public sealed class SpawnElementalAction : ScriptAction
{
    /// <summary>The locator or area the egg is laid at.</summary>
    public string Area { get; set; } = "";

    /// <summary>How near a player hatches the egg; zero for never.</summary>
    public float Proximity { get; set; }

    /// <summary>The unique id given to the egg; empty for none.</summary>
    public string Id { get; set; } = "";

    protected override void Execute()
    {
        var entities = Scene.World.Entities;
        // As with every spawn: only on the host, under the entity cap, and never mid-step.
        if (!Scene.IsHost || entities.Entities.Count >= EntityManager.Capacity || Scene.World.Physics.IsStepping)
        {
            return;
        }
        Matrix4x4 at = Scene.Places.Placement(Hash(Area), Scene.Random);
        // The egg draws its own random hatches from a seed of the scene's source.
        var egg = new ElementalEgg(Scene.World.Physics, at.Translation, ScriptPlaces.Forward(at), null, Scene.Random.Next())
        {
            Proximity = Proximity,
        };
        entities.Add(egg);
        if (Id.Length > 0)
        {
            egg.UniqueId = Hash(Id);
        }
    }
}
