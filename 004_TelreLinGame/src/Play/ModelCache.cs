using System.Linq;
using System.Numerics;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Threading;

namespace TelreLin.Game.Play;

/// <summary>
/// The level's models, loaded once and reused instance by instance.
/// </summary>
/// <remarks>
/// Loading a model is texture decoding and vertex buffers, so each is
/// done once on a worker thread and cached. They use the engine's own settings, not
/// a level's sky map (settings are per level, the cache is process wide).
/// </remarks>
public sealed class ModelCache : IDisposable
{
    private readonly ContentLoader loader;
    private readonly RenderQueue<GraphicsDevice> gpu;
    private readonly Dictionary<string, Task<GpuLevel>> models = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> reported = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Caches models loaded through <paramref name="loader"/> onto <paramref name="gpu"/>.</summary>
    public ModelCache(ContentLoader loader, RenderQueue<GraphicsDevice> gpu)
    {
        this.loader = loader ?? throw new ArgumentNullException(nameof(loader));
        this.gpu = gpu ?? throw new ArgumentNullException(nameof(gpu));
    }

    /// <summary>The model at <paramref name="asset"/>, or <c>null</c> until it is loaded.</summary>
    /// <remarks>Asking for a name starts its load the first time; later asks share it. A
    /// model that fails to load is reported once and never tried again.</remarks>
    public GpuLevel? Get(string asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (!models.TryGetValue(asset, out var task))
        {
            // The task is stored before it finishes, so later asks in the same or following frames
            // share one load. Neither collection is locked, so calls to Get and Dispose must not
            // overlap.
            task = Task.Run(() => GpuLevel.Load(loader, asset, gpu));
            models[asset] = task;
        }

        if (task.IsCompletedSuccessfully)
        {
            return task.Result;
        }
        // A failed or cancelled task stays in the dictionary, so it is never retried. reported.Add
        // is true only the first time, so the error prints once.
        if (task.IsCompleted && reported.Add(asset))
        {
            Console.Error.WriteLine($"TelreLin: model {asset}: {task.Exception?.GetBaseException().Message ?? "cancelled"}");
        }

        return null;
    }

    /// <summary>The frame's ready models, in place. Collected once per frame.</summary>
    public List<ModelInstance> Instances(IReadOnlyList<DrawnModel> drawn)
    {
        ArgumentNullException.ThrowIfNull(drawn);
        var instances = new List<ModelInstance>(drawn.Count);
        foreach (var model in drawn)
        {
            var level = Get(model.Asset);
            // Models still loading or failed are skipped, so the frame draws without them rather
            // than waiting.
            if (level != null)
            {
                instances.Add(new ModelInstance(
                    level, Xna(model.World),
                    model.Bones?.Select(Xna).ToArray(),
                    new Microsoft.Xna.Framework.Vector3(model.Tint.X, model.Tint.Y, model.Tint.Z),
                    model.Parts, model.Emissive));
            }
        }
        return instances;
    }

    /// <summary>
    /// Both types keep row vectors with the translation in M41..M43, so the fields copy straight
    /// across without a transpose.
    /// </summary>
    internal static Microsoft.Xna.Framework.Matrix Xna(Matrix4x4 m) => new(
         m.M11, m.M12, m.M13, m.M14,
         m.M21, m.M22, m.M23, m.M24,
         m.M31, m.M32, m.M33, m.M34,
         m.M41, m.M42, m.M43, m.M44);

    /// <inheritdoc />
    public void Dispose()
    {
        // Only finished, successful tasks are read, so Result here never blocks or rethrows a
        // load's exception.
        foreach (var model in models.Values.Where(m => m.IsCompletedSuccessfully))
        {
            model.Result.Dispose();
        }

        models.Clear();
    }
}
