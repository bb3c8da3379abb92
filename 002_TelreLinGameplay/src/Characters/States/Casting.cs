/*
 * Helps the cast states: Into decides whether an idle player starts a cast and whether it is
 * charged; Clip maps the cast type and the spell's element type to an animation name and blend
 * time; Walk chooses Move or Idle once a cast ends.
 */
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Magicks;

namespace TelreLin.Gameplay.Characters.States;

/// <summary>
/// Cast state transitions and cast animation clips.
/// </summary>
internal static class Casting
{
    public const string ChargeSound = "spell_projectile_precharge";
    public const string ChargeLoopSound = "spell_projectile_charge_loop";
    public const int SpellsBank = 16;

    /// <summary>
    /// Returns null for non-players and for CastType.None, so only players start casts through
    /// here.
    /// </summary>
    public static CharacterState? Into(Character character)
    {
        if (!character.IsPlayer || character.CastType == CastType.None)
        {
            return null;
        }

        // Weapon casts never charge; any other cast charges only when charging is unlocked and
        // CastRules allows that spell type with that cast type.
        bool charged = character.CastType != CastType.Weapon
                       && character.ChargeUnlocked
                       && CastRules.Charges(SpellTypes.Of(character.Spell.Element), character.CastType);
        return charged ? CharacterStates.Charge : CharacterStates.Cast;
    }

    /// <summary>
    /// Builds the clip name from a prefix and a spell-type suffix: a Force cast of a Beam element
    /// gives ("cast_force_railgun", 0.075), and an Area cast of Spray or Beam gives
    /// "cast_area_blast".
    /// </summary>
    public static (string Animation, float BlendTime) Clip(Character character)
    {
        SpellType elementType = SpellTypes.Of(character.Spell.Element);
        switch (character.CastType)
        {
            case CastType.Force:
                // Element types not listed fall back to the "push" suffix, and the Area switch
                // below does the same.
                string force = elementType switch
                {
                    SpellType.Spray => "spray",
                    SpellType.Projectile => "projectile",
                    SpellType.Shield => "shield",
                    SpellType.Beam => "railgun",
                    SpellType.Lightning => "lightning",
                    _ => "push"
                };
                return ("cast_force_" + force, 0.075f);

            case CastType.Area:
                string area = elementType switch
                {
                    SpellType.Spray or SpellType.Beam => "blast",
                    SpellType.Projectile => "ground",
                    SpellType.Shield => "fireworks",
                    SpellType.Lightning => "lightning",
                    _ => "push"
                };
                return ("cast_area_" + area, 0.075f);

            case CastType.Weapon:
                Item? weapon = character.ItemIn(Character.WeaponSlot);
                // A spell-charged weapon with an empty spell queue gets a clip for its imbued
                // element, e.g. Lightning gives "cast_sword_lightning"; otherwise plain
                // "cast_sword" is used with a slower 0.15 blend.
                if (weapon is { IsSpellCharged: true } && character.SpellQueue.Count == 0)
                {
                    SpellType type = SpellTypes.Of(weapon.Imbued.Combine().Element);
                    string clip = type switch
                    {
                        SpellType.Spray => "cast_sword_spray",
                        SpellType.Projectile or SpellType.Shield => "cast_sword_projectile",
                        SpellType.Beam => "cast_sword_railgun",
                        SpellType.Lightning => "cast_sword_lightning",
                        _ => "cast_sword"
                    };
                    return (clip, 0.075f);
                }

                return ("cast_sword", 0.15f);

            case CastType.Magick:
                // Uses the magick's own animation, or "cast_magick_self" when MagickEffects has no
                // entry for it.
                return (MagickEffects.For(character.Spell.Magick)?.Animation ?? "cast_magick_self",
                    0.075f);

            default:
                // Any other cast type, Self included, uses "cast_self".
                return ("cast_self", 0.075f);
        }
    }

    /// <summary>
    /// Starts move_walk itself before returning Move; with no movement it returns Idle and leaves
    /// the clip to IdleState's Enter. A length of exactly float.Epsilon gives Idle here but Move in
    /// GoOn.
    /// </summary>
    public static CharacterState Walk(Character character)
    {
        if (character.Body.Movement.Length() > float.Epsilon)
        {
            character.GoToAnimation("move_walk", 0.25f);
            return CharacterStates.Move;
        }

        return CharacterStates.Idle;
    }
}
