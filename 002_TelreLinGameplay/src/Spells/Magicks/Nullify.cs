using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells.Effects;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// Nullify: whirlwinds, vortex holes, missiles, barriers, mines, grease fields, spell shields and portal gates in the
/// level are removed and every character is nullified; barriers, mines, grease fields and the characters that report it
/// get the "magick_nullified" effect. Afterwards every magick effect in the level ends.
/// </summary>
public sealed class Nullify : Magick
{
    public const string NullifySound = "magick_nullify";
    public const string NullifiedEffect = "magick_nullified";

    private const StatusEffects Statuses = StatusEffects.Burning | StatusEffects.Wet | StatusEffects.Frozen | StatusEffects.Cold
        | StatusEffects.Poisoned | StatusEffects.Healing | StatusEffects.Greased | StatusEffects.Steamed;

    public Nullify() : base(MagickType.Nullify, SelfClip)
    { }

    public override bool Execute(Character caster)
    {
        if (caster.Manager is not { } level)
            return false;
        Sound(caster, NullifySound);
        // The loop runs over a copy, so changes to Entities made while undoing don't disturb it.
        foreach (Entity entity in level.Entities.ToList())
        {
            if (Undo(entity))
                level.RaiseCue(entity, new WorldEffectCue(NullifiedEffect, entity.Position, Vector3.UnitY));
        }
        // Effects end only after every entity has been undone. A fresh copy is taken so that
        // effects still listed after the first pass are included.
        foreach (IMagickEffect effect in level.Entities.OfType<IMagickEffect>().ToList())
            effect.End();
        return true;
    }

    /// <summary>Undoes the entity; true when it should show the nullified effect.</summary>
    private static bool Undo(Entity entity)
    {
        // Cases are tried in order, and an entity matching more than one type is handled by the
        // first match.
        switch (entity)
        {
            case Whirlwind whirlwind:
                whirlwind.Kill();
                return false;
            case VortexHole hole:
                hole.Kill();
                return false;
            case Missile orb:
                orb.Kill();
                return false;
            case Effects.Barrier field:
                field.Kill();
                return true;
            case SpellMine mine:
                mine.Kill();
                return true;
            case GreaseField grease:
                grease.Kill();
                return true;
            case SpellShield shield:
                shield.Kill();
                return false;
            case PortalGate gate:
                gate.Kill();
                return false;
            case Character character:
                // The character itself reports whether the nullified effect should show.
                return character.Nullify();
            default:
                return false;
        }
    }
}
