using TelreLin.Gameplay;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Props;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Spawns new physics objects (crates, barrels, ...). If the <see cref="Area"/> is invalid no
/// object will be created.
/// </summary>
public sealed class SpawnPhysAction : ScriptAction
{
    /// <summary>
    /// Gets or sets the name of the physics object that will be spawned. Will be read from
    /// data/physicsentities.
    /// </summary>
    public string Object { get; set; } = "";

    /// <summary>
    /// Gets or sets the area in which items will be spawned.
    /// </summary>
    public string Area { get; set; } = "";

    /// <summary>
    /// Gets or sets unique ID of the new object.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// The name of a trigger that will be executed when the object is killed.
    /// </summary>
    public string OnDeath { get; set; } = "";

    /// <summary>
    /// The name of a trigger that will be executed when the object is damaged.
    /// </summary>
    public string OnDamage { get; set; } = "";

    protected override void Execute()
    {
        var w = Scene.World;
        // Only the host spawns. The 512-entity cap is checked before anything is created; every
        // run makes a new prop, nothing is reused.
        if (!Scene.IsHost || w.Physics.IsDisposed || w.Physics.IsStepping || w.Entities.Entities.Count >= EntityManager.Capacity)
        {
            return;
        }

        // An unknown object name spawns nothing.
        var template = Scene.Assets?.Prop("data/physicsentities/" + Object);
        if (template is null)
        {
            return;
        }

        // Throws if the world rejects the prop, and the trigger settings below are then never
        // applied.
        var p = ScriptProps.Place(
            w, template, Scene.Places.Placement(Hash(Area), Scene.Random));
        if (Id.Length > 0)
        {
            p.UniqueId = Hash(Id);
        }
        // 0 means no trigger for either hook.
        p.OnDeathTrigger = OnDeath.Length > 0 ? Hash(OnDeath) : 0;
        p.OnDamageTrigger = OnDamage.Length > 0 ? Hash(OnDamage) : 0;
    }
}
