using Microsoft.Xna.Framework.Graphics;
using TelreLin.Engine.Threading;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// Loads every effect of the content once and applies each of its passes on the graphics thread,
/// so the first frame that uses an effect does not stall on it, and reports what loaded. The
/// launcher's <c>--check-effects</c> turns the report into its exit code.
/// </summary>
public static class EffectWarmup
{
    /// <summary>
    /// Warms every effect <paramref name="library"/>'s source lists, in name order. A known-broken
    /// effect is not asked for at all; any other that fails to load or apply is reported with its
    /// error, and the rest still load.
    /// </summary>
    public static async Task<EffectWarmupReport> Run(ShaderLibrary library, RenderQueue<GraphicsDevice> gpu)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(gpu);

        var loaded = new List<string>();
        var broken = new List<string>();
        var failed = new List<string>();

        // Every load is started before any is awaited, so the graphics thread makes them in one
        // run of its queue rather than one a frame.
        var pending = new List<(string Name, Task<GameEffect> Effect)>();
        foreach (var name in library.Source.Names.Order(StringComparer.OrdinalIgnoreCase))
        {
            if (library.Source.Skips(name))
            {
                var fault = ShaderSource.KnownBroken.GetValueOrDefault(Path.GetFileName(ShaderSource.Normalize(name)));
                broken.Add($"{name}: {fault}");
                continue;
            }

            pending.Add((name, library.Load(name)));
        }

        foreach (var (name, effect) in pending)
        {
            try
            {
                var made = await effect.ConfigureAwait(false);
                await gpu.Enqueue(_ => Apply(made.Effect)).ConfigureAwait(false);
                loaded.Add(name);
            }
            catch (Exception thrown) when (thrown is not OutOfMemoryException)
            {
                failed.Add($"{name}: {thrown.Message}");
            }
        }

        return new EffectWarmupReport(loaded, broken, failed);
    }

    /// <summary>Applies every pass of every technique, leaving the current technique as it was.</summary>
    private static void Apply(Effect effect)
    {
        var current = effect.CurrentTechnique;
        foreach (var technique in effect.Techniques)
        {
            effect.CurrentTechnique = technique;
            foreach (var pass in technique.Passes)
            {
                pass.Apply();
            }
        }

        effect.CurrentTechnique = current;
    }
}
