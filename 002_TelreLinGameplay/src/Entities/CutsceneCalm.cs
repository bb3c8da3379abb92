using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells.Effects;
using TelreLin.Gameplay.Spells.Magicks;

namespace TelreLin.Gameplay.Entities;

/// <summary>
/// Settles everything around a place before a cutscene: magick effects other than revivals end, lingering spell effects
/// are removed and characters are calmed.
/// </summary>
public static class CutsceneCalm
{
    /// <summary>
    /// How far the calming reaches, in units.
    /// </summary>
    public const float Radius = 40;

    /// <summary>
    /// Calms everything that can be calmed around the given place.
    /// </summary>
    public static void Calm(EntityManager manager, Vector3 around)
    {
        ArgumentNullException.ThrowIfNull(manager);

        // Every magick effect but a revival ends.

        foreach (IMagickEffect effect in manager.Entities.OfType<IMagickEffect>().Where(e => e is not ReviveEffect).ToList())
            effect.End();

        // Only entities within Radius of the place are touched here, while the magick effects
        // above were ended wherever they were.
        foreach (Entity entity in manager.Query(around, Radius))
        {
            // Anything that matches none of these cases is left as it is.
            switch (entity)
            {
                case Whirlwind whirlwind:
                    whirlwind.Kill();
                    break;

                case Spells.Effects.Barrier barrier:
                    barrier.Kill();
                    break;

                case SpellMine mine:
                    mine.Kill();
                    break;

                case SpellShield shield:
                    shield.Kill();
                    break;

                case GreaseField grease:
                    grease.Kill();
                    break;

                case Reaper reaper:
                    reaper.Kill();
                    break;

                case Character character:
                    Calm(character);
                    break;
            }
        }
    }

    /// <summary>
    /// Players lose attacks, freezing, entanglement and fear like anyone else, but keep their charm
    /// and are never killed here.
    /// </summary>
    private static void Calm(Character character)
    {
        character.StopAttacking();
        character.StopStatuses(StatusEffects.Frozen);
        character.ReleaseEntanglement();
        character.RemoveFear();

        // A character that is not a player is freed from charm, and a summoned one goes.

        if (!character.IsPlayer)
        {
            character.EndCharm();

            // Only a summoned character that is not a player is killed.
            if (character.IsSummoned)
                character.Kill();
        }
    }
}
