using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using TelreLin.Content.Levels;
using TelreLin.Engine.Particles;
using TelreLin.Engine.Screen;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// Everything the deferred renderer draws in one frame.
/// </summary>
/// <param name="Seconds">The elapsed game time.</param>
/// <param name="ModelOf">Resolves a model name to its loaded level model, or null.</param>
public sealed record DeferredFrame(
    GlobalEffectValues Globals,
    DirectionalLighting Sun,
    SceneFog Fog,
    Vector3 Background,
    Vector3 ShadowFocus,
    float Seconds = 0f,
    ParticlePool? Particles = null,
    PostProcessing? Post = null,
    IReadOnlyList<ModelInstance>? Models = null,
    CharacterRimLight? RimLight = null,
    IReadOnlyList<Matrix>? Parts = null,
    SpellPictures? Spells = null,
    Func<string, GpuLevel?>? ModelOf = null,
    GuiPictures? Gui = null,
    IReadOnlyList<bool>? Highlighted = null,
    TransitionPicture Transition = default,
    IReadOnlyList<LiquidFreeze>? Liquids = null);

/// <summary>
/// A liquid readback handle: starts at version -1 with no values until a readback is written.
/// </summary>
public sealed class LiquidFreeze
{
    public LiquidFreeze(int key, object? source = null)
    {
        Key = key;
        Source = source;
        // -1 marks a handle that no readback has written yet.
        Version = -1;
        // Values starts empty rather than null, so readers can iterate it before the first
        // readback.
        Values = Array.Empty<float>();
    }

    public int Key { get; }
    public object? Source { get; }
    public int Version { get; set; }
    public float[] Values { get; set; }
}

/// <summary>Character rim light parameters.</summary>
public sealed record CharacterRimLight(float Glow, float Power, float Bias)
{
    public static CharacterRimLight Default { get; } = new(0.8f, 1.5f, 0.2f);

    /// <summary>The level's rim light settings, or <see cref="Default"/> when there are none.</summary>
    public static CharacterRimLight For(SceneSettings? settings)
    {
        RimLightSettings? rim = settings?.RimLight;
        // Both a null settings object and one without RimLight fall back to the shared Default of
        // 0.8, 1.5, 0.2.
        return rim is null ? Default : new(rim.Glow, rim.Power, rim.Bias);
    }
}

/// <summary>One model queued for the pass, with its world transform and optional bones,
/// tint and emissive override.</summary>
/// <param name="Parts">Bit mask of the batches to draw (at most 32), -1 = every batch.</param>
/// <param name="Emissive">Replaces the model's authored emissive brightness when set.</param>
public sealed record ModelInstance(
    GpuLevel Model, Matrix World, Matrix[]? Bones = null, Vector3? Tint = null, int Parts = -1,
    float? Emissive = null)
{
    /// <summary>
    /// Bit i of Parts selects batch i, so Parts = 5 (binary 101) draws batches 0 and 2. The i &lt;
    /// 32 check is needed because C# masks an int shift count to five bits: without it, batch 32
    /// would test bit 0 again. Only -1 takes the unfiltered path.
    /// </summary>
    public IEnumerable<GpuBatch> Drawn =>
        Parts == -1 ? Model.Batches : Model.Batches.Where((_, i) => i < 32 && (Parts & 1 << i) != 0);
}
