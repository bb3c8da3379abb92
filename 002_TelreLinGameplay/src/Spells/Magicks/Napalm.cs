using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// <c>MagickType.Napalm</c> ("cast_magick_sweep"): outdoors only. The first cast summons a napalm
/// strike <see cref="Ahead"/> units in front of the caster; casting again while one is already up
/// moves that one to the spot in front of the caster.
/// </summary>
public sealed class Napalm : Magick
{
    public const float Ahead = 15f;

    public Napalm() : base(MagickType.Napalm, "cast_magick_sweep") {}

    public override bool Execute(Character caster)
    {
        if (caster.Manager is not { } manager || manager.Indoors) return Magick.Fail(caster);

        // The point is 15 units along the facing, whether for a new strike or a moved one.
        var point = caster.Position + caster.Body.Facing * Ahead;

        if (manager.Entities.OfType<NapalmStrike>().FirstOrDefault(s => !s.IsDead) is { } strike)
        {
            // Fail is called only when the move is refused.
            return strike.MoveTo(point) || Magick.Fail(caster);
        }

        // The entity cap applies only to a new strike.
        if (manager.Entities.Count >= EntityManager.Capacity) return false;

        manager.Add(new NapalmStrike(caster, point, caster.Body.Facing));

        return true;
    }
}
