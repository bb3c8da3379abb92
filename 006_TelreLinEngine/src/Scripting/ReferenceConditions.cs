using System.Numerics;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Effects;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Checks whether a specific trigger has already been executed in
/// the current scene.
/// </summary>
public sealed class TriggeredCondition : ScriptCondition
{
    /// <summary>
    /// The 'name' of the trigger we're interested in.
    /// </summary>
    public string Trigger { get; set; } = "";

    protected override bool Holds(Character sender)
    {
        // A trigger name that is not found counts as not triggered.
        return Scene.Find(Hash(Trigger))?.HasTriggered ?? false;
    }
}

/// <summary>
/// Checks the number of hit-points of a certain character.
/// </summary>
public sealed class CharacterHealthCondition : ScriptCondition
{
    /// <summary>
    /// Gets or sets the unique id of the character in question.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Gets or sets how to compare, we wouldn't want to check for x == total hp, instead
    /// we need to check for x &lt; 1.0f, for instance.
    /// </summary>
    public CompareMethod CompareMethod { get; set; }

    private float health;

    /// <summary>
    /// Gets or sets a value between 0 (death) and 1 (full).
    /// </summary>
    public float Health
    {
        get => health;
        // Values outside 0..1, and NaN, throw here rather than being clamped.
        set => health = value is >= 0 and <= 1
            ? value
            : throw new ArgumentOutOfRangeException(nameof(value), value, "health must be between 0 and 1");
    }

    protected override bool Holds(Character sender)
    {
        var c = Scene.World.Entities.FindByUniqueId(Hash(Id)) as Character;
        // A missing, non-character or dead target counts as 0, so Less holds for it; e.g. 30 of
        // 120 hit points gives 0.25.
        var health = c is not null && !c.IsDead ? c.HitPoints / c.MaxHitPoints : 0.0f;
        return CompareMethod switch
        {
            CompareMethod.Less => health < Health,
            CompareMethod.Equal => MathF.Abs(Health - health) < 0.0001f,
            CompareMethod.Greater => health > Health,
            _ => false
        };
    }
}

/// <summary>
/// Applied to interactions: it checks who the 'Interactor' is.
/// </summary>
public sealed class InteractorIsCondition : ScriptCondition
{
    /// <summary>
    /// Gets or sets the 'id' of the 'intendee' (the character that interacted).
    /// </summary>
    public string Id { get; set; } = "";

    protected override bool Holds(Character sender)
    {
        // sender is null when the condition is not evaluated for an interaction, which makes it
        // false.
        return sender is not null && sender.UniqueId == Hash(Id);
    }
}

/// <summary>
/// Checks whether a certain character is casting a magicka spell with a certain
/// element and type.
/// </summary>
public sealed class CharacterCastingCondition : ScriptCondition
{
    /// <summary>
    /// Gets or sets the 'id' of the character in question.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Gets or sets the type of cast we're interested in (either a specific magick, projectile,
    /// moving or melee).
    /// </summary>
    public CastType CastType { get; set; }

    /// <summary>
    /// Gets or sets the element to look for.
    /// </summary>
    public Elements Element { get; set; }

    protected override bool Holds(Character sender)
    {
        if (Scene.World.Entities.FindByUniqueId(Hash(Id)) is Character c)
        {
            SpellEffect? spell = c.CurrentSpell;
            // No current spell, or a different cast type, makes the condition false.
            if (spell?.CastType == CastType)
            {
                // The element must be present in the spell; an element not listed below yields 0
                // and never matches.
                return Magnitude(spell.Spell, Element) > float.Epsilon;
            }
        }

        return false;
    }

    // Magnitude of a single element in a spell
    private static float Magnitude(Spell spell, Elements element) => element switch
    {
        Elements.Earth => spell.Earth,
        Elements.Water => spell.Water,
        Elements.Cold => spell.Cold,
        Elements.Fire => spell.Fire,
        Elements.Lightning => spell.Lightning,
        Elements.Arcane => spell.Arcane,
        Elements.Life => spell.Life,
        Elements.Shield => spell.Shield,
        Elements.Ice => spell.Ice,
        Elements.Steam => spell.Steam,
        Elements.Poison => spell.Poison,
        _ => 0f
    };
}
