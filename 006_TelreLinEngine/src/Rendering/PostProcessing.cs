using TelreLin.Content.Levels;

namespace TelreLin.Engine.Rendering;

/// <summary>The scene grade a level carries (its "post-processing"): colour brightness,
/// contrast and saturation, and the bloom applied to the scene</summary>
/// <param name="Brightness">The brightness</param>
/// <param name="Contrast">The contrast multiplier</param>
/// <param name="Saturation">The saturation multiplier</param>
/// <param name="BloomThreshold">The bloom threshold</param>
/// <param name="BloomMultiplier">The brightness the bloomed scene is added back with</param>
/// <param name="BlurSigma">The Gaussian blur's deviation, in bloom texels</param>
/// <remarks>The grade is a value, built from the level's <see cref="SceneSettings"/>, and
/// <see cref="BloomSize"/> the downsample target's extent for a screen size—no GPU device
/// is needed to build either.</remarks>
public sealed record PostProcessing(
    float Brightness,
    float Contrast,
    float Saturation,
    float BloomThreshold,
    float BloomMultiplier,
    float BlurSigma)
{
    /// <summary>The grade used when the level carries no settings</summary>
    public static PostProcessing Default { get; } =
        new(1f, 1f, 1f, 0.8f, 1f, 2.5f);

    /// <summary>The grade of a level's settings—or <see cref="Default"/> when there are
    /// none</summary>
    public static PostProcessing For(SceneSettings? settings) => settings is null
        ? Default
        : new PostProcessing(
            settings.Filter.Brightness,
            settings.Filter.Contrast,
            settings.Filter.Saturation,
            settings.Bloom.Threshold,
            settings.Bloom.Multiplier,
            settings.Bloom.Blur);

    /// <summary>The bloom pass's texture size: one sixteenth of the screen, at least one
    /// texel</summary>
    public static (int, int) BloomSize(int width, int height) =>
        (Math.Max(width / 16, 1), Math.Max(height / 16, 1));
}
