using System.Xml;
using System.Xml.Linq;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Spawns new items. If the <see cref="Area"/> is invalid no object will be created.
/// Items that are not being spawned will instead be moved to the new location.
/// </summary>
public sealed class SpawnItemAction : ScriptAction
{
    /// <summary>
    /// Gets or sets the minimum amount of items that need to be spawned.
    /// </summary>
    public int Nr { get; set; } = 1;

    /// <summary>
    /// Gets or sets the name of the item that will be spawned.
    /// </summary>
    /// <remarks>
    /// The item will be read from data/items/wizard.
    /// </remarks>
    public string Item { get; set; } = "";

    /// <summary>
    /// Gets or sets the area in which items will be spawned.
    /// </summary>
    public string Area { get; set; } = "";

    /// <summary>
    /// Gets or sets whether the physics should be enabled. False means that the item
    /// will stay at its current location.
    /// </summary>
    public bool PhysicsEnabled { get; set; }

    /// <summary>
    /// Gets or sets unique ID of the new items.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// The name of a trigger that will be executed when a character picks up one of
    /// the spawned items.
    /// </summary>
    public string OnPickup { get; set; } = "";

    /// <summary>
    /// Gets or sets whether the item should ignore tractor pull.
    /// </summary>
    public bool IgnoreTractorPull { get; set; } = false;

    /// <summary>
    /// Gets or sets the id of a collection (Part) the spawned item is
    /// attached to via a constraint.
    /// </summary>
    public string AttachTo { get; set; } = "";

    /// <summary>
    /// The item spawned by the last run; a later run moves it instead of spawning another while it
    /// is still alive in a world.
    /// </summary>
    private WorldItem? item;

    protected override void Execute()
    {
        var w = Scene.World;
        // Does nothing on clients, after the physics is disposed, or while it is stepping; the run
        // is dropped, not deferred.
        if (!Scene.IsHost || w.Physics.IsDisposed || w.Physics.IsStepping)
        {
            return;
        }

        // A missing template, or one without bounds, spawns nothing.
        var template = Scene.Assets?.Item("data/items/wizard/" + Item);
        if (template is not { Bounds: not null })
        {
            return;
        }

        // The placement is drawn from the scene's random source, so repeated runs can land in
        // different spots of the area.
        var place = Scene.Places.Placement(Hash(Area), Scene.Random);
        // Only an item that is still in a world and not dead is reused; otherwise a new one is
        // made, but only below 512 entities.
        if (item is not null && item.Manager is not null && !item.IsDead)
        {
            item.MoveTo(place);
        }
        else if (w.Entities.Entities.Count < EntityManager.Capacity)
        {
            item = new WorldItem(w.Physics, new Item(template), place);
            // If the world rejects the item, its body is removed from the physics and the field
            // cleared, so no half-added item is moved later.
            try
            {
                w.Entities.Add(item);
            }
            catch
            {
                w.Physics.Remove(item.Body);
                item = null;
                throw;
            }
        }

        // Reached when the entity cap blocked spawning and there was no live item to move.
        if (item is null)
        {
            return;
        }

        // Settings are applied on every run, to a moved item as well as a new one; 0 means no
        // trigger.
        item.OnPickupTrigger = OnPickup.Length > 0 ? Hash(OnPickup) : 0;
        item.IgnoresTractorPull = IgnoreTractorPull;
        if (Id.Length > 0)
        {
            item.UniqueId = Hash(Id);
        }
        item.IsPinned = !PhysicsEnabled;

        if (AttachTo.Length > 0)
        {
            // An unknown part, or one without collision, leaves the item unattached without error.
            Scene.Places.Part(AttachTo)?.Collision?.Attach(item.Body);
        }
    }
}
