using System;
using System.Collections.Generic;
using System.Numerics;
using XnaVector3 = Microsoft.Xna.Framework.Vector3;
using XnaVector4 = Microsoft.Xna.Framework.Vector4;
using TelreLin.Engine.Rendering;
using TelreLin.Gameplay.Buffs;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Effects;

namespace TelreLin.Engine.Hud;

/// <summary>
/// Health bars: character bars first, each with optional fade and a white flash after damage,
/// then a bar for every spell shield.
/// </summary>
public static class HealthBars
{
    public static readonly Vector3 Red = new(1f, 0f, 0f);

    public static readonly Vector3 Green = new(0f, 1f, 0f);

    public static readonly Vector3 Grey = new(0.6f, 0.6f, 0.6f);

    public static readonly Vector3 Gold = SpellColours.Shield;

    /// <summary>The most bars collected in one pass.</summary>
    public const int MaxBars = 512;

    /// <summary>A bar is flashed white for this long after the blow that armed it.</summary>
    public const float FlashTime = 0.3f;

    /// <summary>How strongly the flash brightens the bar.</summary>
    public const float FlashGain = 4f;

    /// <summary>How long a damaged bar stays before it starts fading: 2 s.</summary>
    public const float ShownTime = 2f;

    /// <summary>The fade itself: one second out.</summary>
    public const float FadeTime = 1f;

    /// <summary>Each additional layer stacks this much lower.</summary>
    public const float StackOffset = 6f;

    /// <summary>A bar is never wider than this.</summary>
    public const float MaxWidth = 1.5f;

    /// <summary>The height of a player's bar.</summary>
    public const float PlayerHeight = 1.25f;

    /// <param name="option">The health bar option.</param>
    /// <param name="uiEnabled">Whether the UI is enabled.</param>
    /// <param name="into">Cleared, then filled in walk order.</param>
    public static void Collect(
        IEnumerable<Entity> entities,
        HealthBarOption option,
        bool uiEnabled,
        List<HealthBarPicture> into)
    {
        ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(into);

        // Cleared first, so an early return leaves the list empty.
        into.Clear();
        if (!uiEnabled || option == HealthBarOption.Off)
        {
            return;
        }

        foreach (Entity entity in entities)
        {
            // The limit is checked only before each entity, and one character can add several
            // bars, so the count can end above MaxBars.
            if (into.Count >= MaxBars)
            {
                return;
            }

            switch (entity)
            {
                case Character { IsPlayer: true } p when !p.IsDead:
                    Character(p, into, fades: false); // player bars don't fade
                    break;
                // Non-player bars appear only under the Enemies option; any other option shows
                // players and shields only.
                case Character { IsPlayer: false, HitPoints: > 0f } npc:
                    if (option == HealthBarOption.Enemies)
                    {
                        Character(npc, into, fades: true);
                    }
                    break;
                case SpellShield shield:
                    Shield(shield, into);
                    break;
            }
        }
    }

    /// <summary>
    /// One character's bars: a layer per template health bar, then its active self-shield and
    /// its self-cast auras stacked beneath them.
    /// </summary>
    private static void Character(Character c, List<HealthBarPicture> into, bool fades)
    {
        CharacterTemplate template = c.Template;
        Vector3 above = c.Position - Vector3.UnitY * (template.Length / 2f + template.Radius);

        // The newer of the two kinds of damage restarts both the fade and the flash.
        float since = MathF.Min(c.TimeSinceDamage, c.TimeSinceStatusDamage);
        // Full opacity until ShownTime, then a linear fade to zero at ShownTime + FadeTime; for
        // example, 2.5 s after damage gives 0.5 and 3 s or more gives 0.
        float opacity = fades ? Math.Clamp(ShownTime + FadeTime - since, 0f, 1f) : 1f;
        float width = MathF.Min(template.Radius, MaxWidth);
        // A zero maximum gives an empty bar instead of a division by zero.
        float share = c.MaxHitPoints > 0f ? c.HitPoints / c.MaxHitPoints : 0f;
        bool harden = c.Statuses.Has(StatusEffects.HardenFlesh);

        // Always at least one layer, even when the template asks for none.
        int layers = Math.Max(1, template.HealthBars);
        // A fully faded character still gets its self-shield and aura bars below.
        if (opacity > 0f)
        {
            float height = c.IsPlayer ? PlayerHeight : 1f;
            for (int n = 0; n < layers; n++)
            {
                bool fill = n == layers - 1;
                // With several layers, the first is red, the middle ones grey and the last gold,
                // or green under HardenFlesh.
                Vector3 colour = layers == 1
                    ? (harden ? Green : Red) // a lone bar is red, a hardened one green
                    : (fill ? (harden ? Green : Gold) : (n == 0 ? Red : Grey));
                // Only the fill layer can flash, because the other layers get a time of at least
                // FlashTime, which makes the flash zero.
                into.Add(Bar(
                    above,
                    fill ? share : 1f,
                    width,
                    height,
                    sinceBlow: fill ? since : Math.Max(since, FlashTime),
                    colour,
                    opacity,
                    lower: n * StackOffset));
            }
        }

        // The buff bars stack beneath the wearer's own: its self-shield, then its self-cast auras.
        float beneath = layers * StackOffset;

        if (c.SelfShield is SelfShield { IsActive: true } self)
        {
            into.Add(Bar(
                above,
                self.HitPoints / self.MaxHitPoints,
                width,
                height: 1f,
                sinceBlow: self.TimeSinceDamage,
                SpellColours.Of(self.Spell),
                alpha: 1f,
                lower: beneath));
            beneath += StackOffset;
        }

        // Auras show the fraction of their lifetime left.
        foreach (ActiveAura aura in c.Auras)
        {
            // A zero lifetime is skipped so the fraction is never a division by zero.
            if (aura.SelfCasted && aura.Aura.Ttl > 0f)
            {
                into.Add(Bar(above, aura.Ttl / aura.Aura.Ttl, width, height: 1f, float.PositiveInfinity, Gold, 1f, beneath));
                beneath += StackOffset;
            }
        }
    }

    /// <remarks>
    /// A shield bar sits above a buff shield, at the shell of a wall, or at the centre of any
    /// other shield; its width is the shield's radius, capped.
    /// </remarks>
    private static void Shield(SpellShield shield, List<HealthBarPicture> into)
    {
        (Vector3 anchor, float lower) = shield.Shape switch
        {
            ShieldShape.Buff => (shield.Position + Vector3.UnitZ * shield.Radius, 12f),
            ShieldShape.Wall => (shield.Position + shield.Facing * shield.ShellRadius, 16f),
            _ => (shield.Position, 24f),
        };

        // The share is measured against a fixed 5000, so 2500 hit points fills half the bar; Bar
        // clamps anything above to full.
        into.Add(Bar(anchor, shield.HitPoints / 5000f, MathF.Min(shield.Radius, MaxWidth), height: 1f, float.PositiveInfinity, shield.Colour, alpha: 1f, lower));
    }

    /// <remarks>
    /// The flash: white added to the colour at <paramref name="sinceBlow"/> 0, gone after
    /// <see cref="FlashTime"/>. A share that is not finite counts as 0.
    /// </remarks>
    public static HealthBarPicture Bar(Vector3 at, float share, float width, float height, float sinceBlow, Vector3 colour, float alpha, float lower)
    {
        // Adds up to FlashTime * FlashGain = 1.2 to every channel right after a blow; at 0.15 s
        // the gain is 0.6, and from 0.3 s on it is 0.
        float flash = Math.Clamp(FlashTime - sinceBlow, 0f, FlashTime) * FlashGain;
        Vector3 lit = colour + new Vector3(flash);
        return new HealthBarPicture(
            new XnaVector3(at.X, at.Y, at.Z),
            Math.Clamp(float.IsFinite(share) ? share : 0f, 0f, 1f),
            width,
            height,
            new XnaVector4(lit.X, lit.Y, lit.Z, alpha),
            lower);
    }
}
