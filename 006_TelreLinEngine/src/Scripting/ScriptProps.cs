using System.Numerics;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Props;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Places gameplay props (physics crates and barrels) into a world, freeing
/// the body again if the actor can't be added.
/// </summary>
public static class ScriptProps
{
    /// <summary>
    /// Creates a physics prop from <paramref name="template"/> at the
    /// <paramref name="at"/> location and hands it to the world.
    /// </summary>
    public static PhysicsProp Place(GameWorld world, PropTemplate template, Matrix4x4 at)
    {
        // Checked before the body is created, so a null world leaves no body behind.
        ArgumentNullException.ThrowIfNull(world);
        var prop = new PhysicsProp(world.Physics, template, at);
        try
        {
            // The body already exists in the physics at this point, so a failed add must remove
            // it.
            world.Entities.Add(prop);
        }
        catch
        {
            // Free the body again if the prop could not be added.
            world.Physics.Remove(prop.Body);
            // Rethrows the original exception after cleanup.
            throw;
        }

        return prop;
    }
}
