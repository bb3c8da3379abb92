using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Items;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// <c>MagickType.TractorPull</c> ("cast_magick_direct"): every item lying within
/// <see cref="Range"/> of the caster is lobbed to his feet, landing there after
/// <see cref="Flight"/> seconds. Pinned items and those marked
/// <see cref="WorldItem.IgnoresTractorPull"/> stay where they are; with nothing to pull the cast
/// fails.
/// </summary>
public sealed class TractorPull : Magick
{
    /// <summary>How far around the caster items are pulled from.</summary>
    public const float Range = 20f;

    /// <summary>How long a pulled item is in the air.</summary>
    public const float Flight = 0.75f;

    public const string CastSound = "magick_tractorpull";

    public TractorPull() : base(MagickType.TractorPull, DirectClip) { }

    public override bool Execute(Character caster)
    {
        // No body may be moved while the world is gone or stepping.
        if (caster.Manager is not { } manager || caster.World.IsDisposed || caster.World.IsStepping) return Fail(caster);

        var gravity = caster.World.Settings.Gravity;
        var pulled = 0;
        foreach (var item in manager.Query(caster.Position, Range).OfType<WorldItem>().ToList())
        {
            if (item.IgnoresTractorPull || item.IsPinned || item.Body.IsRemoved) continue;

            // The throw that lands on the caster after Flight seconds: the way over the time, less
            // what gravity takes off it meanwhile.
            item.Body.Velocity = (caster.Position - item.Position) / Flight - gravity * (Flight / 2f);
            pulled++;
        }

        if (pulled == 0) return Fail(caster);

        Sound(caster, CastSound);
        return true;
    }
}
