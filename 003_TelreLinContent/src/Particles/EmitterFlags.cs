namespace TelreLin.Content.Particles;

/// <summary>
/// The switches of an emitter, read from its flag elements. The <c>Emitter</c>-prefixed names are
/// the same bits as the runtime names them.
/// </summary>
[Flags]
public enum EmitterFlags
{
    None = 0,
    /// <summary><c>BlendMode</c> "Alpha": alpha blended rather than additive.</summary>
    AlphaBlended = 1 << 0,
    /// <summary><c>SpreadType</c> "Cone": particles leave in a cone rather than an arc.</summary>
    ConeSpread = 1 << 1,
    /// <summary><c>RotationAligned</c>: particles face their direction of travel.</summary>
    RotationAligned = 1 << 2,
    /// <summary><c>HSV</c> (or version 1's inverse <c>ColorControlAlpha</c>): colors are hue, saturation and value.</summary>
    Hsv = 1 << 3,
    /// <summary><c>Colorize</c>: the particle's color tints its texture.</summary>
    Colorize = 1 << 4,
    /// <summary><c>RelativeVelocity</c>: particles inherit the effect's own velocity.</summary>
    RelativeVelocity = 1 << 5,
    /// <summary><c>SpawnLights</c>: particles carry lights.</summary>
    SpawnLights = 1 << 6,
    /// <summary><c>LightSizeRelative</c>: a particle's light follows its size.</summary>
    LightSizeRelative = 1 << 7,

    EmitterAlphaBlended = AlphaBlended,
    EmitterConicalDistribution = ConeSpread,
    EmitterRotationAligned = RotationAligned,
    EmitterHSV = Hsv,
    EmitterColorize = Colorize,
    EmitterProjectEntryVelocity = RelativeVelocity,
}
