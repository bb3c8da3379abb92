/*
 * Replays placed effects once the effect library loads, and records names it could not find. Start
 * rebuilds every instance and warms them up. Step feeds each instance into the one shared pool,
 * then updates the pool.
 */
using TelreLin.Content.Particles;
using TelreLin.Engine.Particles;

#nullable enable

namespace TelreLin.Game.Viewer;

/// <summary>
/// Replays authored particle placements with the same pool and emitter code as gameplay.
/// </summary>
public sealed class ViewerParticles
{
    /// <summary>
    /// Caps each step at 0.1 s, so a long frame cannot jump the effects forward.
    /// </summary>
    private const float MaxStep = 0.1f;
    private const float WarmUp = 2;
    /// <summary>
    /// Two seconds in 1/30 s steps is about 60 warm-up calls to Step.
    /// </summary>
    private const float WarmUpStep = 1 / 30f;
    private readonly System.Threading.Tasks.Task<EffectLibrary> library;
    private readonly System.Collections.Generic.List<VisualEffectInstance> running = [];
    public ParticlePool Pool { get; } = new(32768);
    /// <summary>
    /// Set by the last Start that ran; a name repeats once per placement that uses it.
    /// </summary>
    public IReadOnlyList<string> Missing { get; private set; } = [];

    public ViewerParticles(System.Threading.Tasks.Task<EffectLibrary> library)
    {
        ArgumentNullException.ThrowIfNull(library);
        this.library = library;
    }

    /// <summary>
    /// Null while loading, after success or after cancellation.
    /// </summary>
    public string? Error =>
        library.IsFaulted ? library.Exception?.GetBaseException().Message : null;

    public bool Start(IReadOnlyList<PlacedEffect> placements)
    {
        ArgumentNullException.ThrowIfNull(placements);
        if (!library.IsCompletedSuccessfully)
        {
            // False means "not ready, call again". True on failure or cancel stops retries, and
            // the previous instances are kept.
            return library.IsFaulted || library.IsCanceled;
        }
        running.Clear();
        Pool.Clear();
        var missing = new List<string>();
        foreach (var (placement, ordinal) in placements.Select((p, i) => (p, i)))
        {
            if (!library.Result.TryGet(placement.Effect, out var content))
            {
                missing.Add(placement.Effect);
                continue;
            }
            // The second argument differs per placement: index 2 gives 15838.
            var instance = new VisualEffectInstance(content, ordinal * 7919);
            instance.Start(placement.World);
            running.Add(instance);
        }

        Missing = missing;
        // Effects with trails are historically authored as already present, not as
        // if emission had started at the exact instant the placement was selected.
        for (var elapsed = 0f; elapsed < WarmUp; elapsed += WarmUpStep)
        {
            Step(WarmUpStep);
        }
        return true;
    }

    public void Step(float dt)
    {
        dt = MathF.Min(dt, MaxStep);
        // Instances emit into the pool before the pool advances, so new particles age in the same
        // step.
        foreach (var instance in running)
        {
            instance.Update(dt, Pool);
        }
        Pool.Update(dt);
    }
}
