using System.Numerics;
using TelreLin.Content;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Navigation;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Props;

namespace TelreLin.Engine.Characters;

/// <summary>
/// Bakes an .entity.xnb's typed blocks into the immutable template the prop reads, as
/// ItemTemplates does for items.
/// </summary>
public static class PropTemplates
{
    /// <summary>
    /// From the parsed content. The first box is the prop's collision; gibs without a model are
    /// dropped, the rest are resolved against the asset.
    /// </summary>
    public static PropTemplate From(PhysicsEntityTemplateContent content, string asset)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentException.ThrowIfNullOrEmpty(asset);
        // Only the first box becomes the collision. Any further boxes are ignored, and a prop
        // without boxes gets PropBox.None.
        PropBox box = content.Boxes.Count > 0
            ? new PropBox(Vector(content.Boxes[0].Corner), Vector(content.Boxes[0].SideLengths),
                Turn(content.Boxes[0].Orientation))
            : PropBox.None;
        // With no id of its own, the prop is named by its asset path.
        string id = string.IsNullOrEmpty(content.Id) ? asset : content.Id;
        List<PropGib> gibs = [];
        gibs.AddRange(
            content.Gibs.Select(g => (G: g, Path: g.Model is { } m ? ContentFileSystem.Combine(asset, m.Path) : null))
                .Where(static p => p.Path is not null)
                .Select(static p => new PropGib(p.Path!, p.G.Mass, p.G.Scale)));
        List<PropEffect> effects = [];
        effects.AddRange(content.Effects.Select(static e =>
            new PropEffect(e.Effect, LevelNavigation.ToNumerics(e.Transform))));
        PropTemplate baked = new(id, content.Movable, content.Pushable, content.Solid, content.Mass,
            content.MaxHitPoints, ItemTemplates.Resistances(content.Resistances), box, new Immutable<PropGib>(gibs),
            content.GibTrailEffect, new Immutable<PropEffect>(effects), ItemTemplates.Events(content.Events),
            content.CanHaveStatus, content.HitEffect, content.HitSound);
        baked.Validate();
        return baked;
    }

    static Vector3 Vector(Microsoft.Xna.Framework.Vector3 v) => new(v.X, v.Y, v.Z);

    static Quaternion Turn(Microsoft.Xna.Framework.Quaternion q)
        => q.LengthSquared() > 1e-12f ? new Quaternion(q.X, q.Y, q.Z, q.W) : Quaternion.Identity;
}
