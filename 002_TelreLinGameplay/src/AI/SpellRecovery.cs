using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.AI;

/// <summary>AI Behaviour of spell recovery</summary>
/// <remarks>Replenish ether pools</remarks>
public sealed class SpellRecovery : CastSpellBehaviour
{
    protected override string GetToPrecast(Agent agent) => agent.State.Precast.Take(agent.Character.Elements);

    /// <summary>
    /// Picks the element shared by most spells; ties go to the element met first, and an empty
    /// spell list gives Elements.None.
    /// </summary>
    protected override Elements SelectForRecovery(Agent agent)
    {
        return Enumerable
            .GroupBy(agent.Character.Spells, e => e.Element)
            .OrderByDescending(x => x.Count())
            .Select(g => g.Key)
            .FirstOrDefault();
    }

    protected override bool TrySelectSpell(Agent agent, Elements toCast, bool byProjectile, out Spell spell)
    {
        Spell selected = default;
        foreach (var s in agent.Character.Spells)
        {
            if (byProjectile)
            {
                if (s.Type != SpellType.Projectile) continue;
            }
            else
            {
                // When not choosing projectiles, only pushes or sprays with a force, magick or
                // self cast type qualify.
                if (!(s.Type is SpellType.Push or SpellType.Spray)) continue;
                if (s.CastType is not (CastType.Force or CastType.Magick or CastType.Self)) continue;
            }

            // Elements.None as the requested element accepts a spell of any element.
            if (toCast == Elements.None || s.Element == toCast)
            {
                if (selected == default || Contains(s.Element, selected.Element))
                {
                    selected = s;
                }
            }
        }

        // A selection still equal to default means nothing matched.
        if (selected != default)
        {
            spell = selected;
            return true;
        }
        else
        {
            spell = default;
            return false;
        }
    }
}
