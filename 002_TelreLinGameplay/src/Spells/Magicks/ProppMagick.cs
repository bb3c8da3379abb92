using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Props;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// <c>MagickType.ProppMagick</c> ("cast_magick_sweep"), the prop magick: a blast of steam and fire
/// under every movable prop within <see cref="Range"/> of the caster throws it away from him, high
/// (see <see cref="PhysicsProp.Impulse"/>). With no prop that moves the cast fails.
/// </summary>
public sealed class ProppMagick : Magick
{
    /// <summary>How far around the caster props are thrown.</summary>
    public const float Range = 12f;

    /// <summary>The throw's elevation, 45 degrees, for the longest flight.</summary>
    public const float Elevation = MathF.PI / 4f;

    /// <summary>The force of the throw.</summary>
    public const float Power = 800f;

    /// <summary>How far the throw carries, as a push's magnitude.</summary>
    public const float Distance = 3f;

    public const string CastSound = "magick_propp";

    public ProppMagick() : base(MagickType.ProppMagick, SweepClip) { }

    public override bool Execute(Character caster)
    {
        if (caster.Manager is not { } manager) return Fail(caster);

        var thrown = 0;
        foreach (var prop in manager.Query(caster.Position, Range).OfType<PhysicsProp>().ToList())
        {
            if (prop.Impulse(caster.Position, Elevation, Power, Distance)) thrown++;
        }

        if (thrown == 0) return Fail(caster);

        Sound(caster, CastSound);
        return true;
    }
}
