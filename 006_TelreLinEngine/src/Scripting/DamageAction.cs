/*
 * Deals a list of damage entries to one entity found by unique ID, or else to every character
 * picked by the area, type and faction filters. Initialize parses the entries once from the
 * action's child <damage> elements, so Execute has nothing to deal until Initialize has run. A
 * named source locator supplies the origin of the hits. Unless shields are ignored, it is also the
 * point that shields are tested from.
 */
using TelreLin.Content.Levels;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Props;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Magicks;
using TelreLin.Physics;
using TelreLin.Physics.Characters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Deals the authored damages once to the targets, from a named locator, unless a shield blocks them.
/// </summary>
public sealed class DamageAction : ScriptAction
{
    /// <summary>The tolerance passed to the shield block test.</summary>
    public const float ShieldTolerance = 0.25f;

    /// <summary>The factions the area targets are filtered by.</summary>
    public Factions Factions { get; set; }

    public string Id { get; set; } = "";

    public string Type { get; set; } = "";

    public string Area { get; set; } = "";

    public string Source { get; set; } = "";

    public bool IgnoreShields { get; set; } = true;

    /// <summary>
    /// Empty until Initialize runs; Hit loops over this array, so an action with no &lt;damage&gt;
    /// children hits nothing.
    /// </summary>
    private DamageEntry[] damages = [];

    public override void Replay() => Execute();

    public override void Initialize()
    {
        // A missing node leaves an empty list rather than failing.
        damages = Node is { } node ? Read(node) : [];
    }

    /// <summary>
    /// Keeps element children named "damage" in any letter case, in document order; text, comments
    /// and other elements are skipped.
    /// </summary>
    internal static DamageEntry[] Read(ScriptNode node) => node.Children
        .Where(child => child.Type == System.Xml.XmlNodeType.Element && child.Name.Equals("damage", StringComparison.OrdinalIgnoreCase))
        .Select(Entry).ToArray();

    /// <summary>
    /// Unknown attributes are ignored and missing ones keep their defaults, so &lt;damage
    /// amount="50"/&gt; gives default properties and element, amount 50 and magnitude 0.
    /// </summary>
    private static DamageEntry Entry(ScriptNode child)
    {
        AttackProperties properties = default;
        Elements element = default;
        float amount = 0, magnitude = 0;
        try
        {
            foreach (ScriptAttribute attribute in child.Attributes)
            {
                switch (attribute.Name.ToLowerInvariant())
                {
                    case "attackproperty": properties = Enum.Parse<AttackProperties>(attribute.Value, true); break;
                    // "physical" maps straight to Elements.Earth, the element physical damage is dealt in. Other names go through
                    // case-insensitive Enum.Parse, which also takes numeric text.
                    case "element": element = attribute.Value.Equals("physical", StringComparison.OrdinalIgnoreCase) ? Elements.Earth : Enum.Parse<Elements>(attribute.Value, true); break;
                    case "amount": amount = float.Parse(attribute.Value, CultureInfo.InvariantCulture); break;
                    case "magnitude": magnitude = float.Parse(attribute.Value, CultureInfo.InvariantCulture); break;
                }
            }
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or OverflowException)
        {
            // Parse failures are rethrown as InvalidDataException naming the element, with the
            // original exception kept as the inner one.
            throw new InvalidDataException("<damage>: " + exception.Message, exception);
        }

        // Text that parses to NaN or infinity, such as "NaN", is rejected here after the loop.
        if (!float.IsFinite(amount) || !float.IsFinite(magnitude))
        {
            throw new InvalidDataException("<damage>: amount and magnitude must be finite");
        }

        return new DamageEntry(properties, element, amount, magnitude);
    }

    /// <summary>The authored damages, applied to each target.</summary>
    public IReadOnlyList<DamageEntry> Damages => damages;

    protected override void Execute()
    {
        // With no Source name, or a name that has no locator, the origin is Vector3.Zero.
        Vector3 source = Source.Length > 0 && Scene.Places.LocatorTransform(Hash(Source)) is { } locator
            ? locator.Translation
            : Vector3.Zero;

        // A set Id takes precedence over the area filters. That single entity is hit without any
        // shield test, and nothing happens if no entity has the ID.
        if (Id.Length > 0)
        {
            if (Scene.World.Entities.FindByUniqueId(Hash(Id)) is { } entity)
            {
                Hit(entity, source);
            }
            return;
        }

        EntityManager entities = Scene.World.Entities;
        foreach (Character character in ScriptTargets.InArea(Scene, Area, Type, Factions))
        {
            // IgnoreShields defaults to true, so shields count only when a script turns it off.
            // Without a Source, the entity manager's own shield test decides. With a Source, any
            // shield whose Blocks test passes from the source to the character's position, using
            // ShieldTolerance, protects it.
            bool shielded = !IgnoreShields && (Source.Length == 0
                ? entities.IsProtectedByShield(character, out _)
                : entities.Shields.Any(s => s.Blocks(source, character.Position, ShieldTolerance, out _)));
            if (!shielded)
            {
                Hit(character, source);
            }
        }
    }

    private void Hit(Entity entity, Vector3 source)
    {
        // Each entry is a separate Damage call with null as the second argument, so two entries of
        // 10 make two hits of 10 rather than one of 20.
        foreach (DamageEntry damage in damages)
        {
            entity.Damage(damage, null, source);
        }
    }
}
