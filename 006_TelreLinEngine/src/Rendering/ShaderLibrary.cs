using System.Collections.Concurrent;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Engine.Threading;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// Tracks which compiled effects are resident on the GPU, and which are still being compiled.
/// </summary>
public sealed class ShaderLibrary : IDisposable
{
    private readonly RenderQueue<GraphicsDevice> _gpu;
    private readonly ConcurrentDictionary<string, Lazy<Task<GameEffect>>> _effects = new(StringComparer.OrdinalIgnoreCase);

    public ShaderLibrary(ShaderSource source, RenderQueue<GraphicsDevice> gpu)
    {
        _gpu = gpu;
        Source = source;
    }

    /// <summary>The source of the uncompiled bytecode this would be compiled from.</summary>
    public ShaderSource Source { get; }

    /// <summary>
    /// Gets the effect with the given name, compiling it on the GPU queue the first time it is asked for.
    /// </summary>
    /// <remarks>
    /// A load that failed or was cancelled is dropped, so the next request for the same name tries again.
    /// </remarks>
    public Task<GameEffect> Load(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        ObjectDisposedException.ThrowIf(_disposed, this);

        string key;
        try
        {
            // Normalized before the lookup, so a name that fails to normalize reaches the caller
            // as a faulted task rather than as a throw.
            key = ShaderSource.Normalize(name);
        }
        catch (ArgumentException thrown)
        {
            return Task.FromException<GameEffect>(thrown);
        }

        // Under a race GetOrAdd may build more than one Lazy, but only the stored one's Value is
        // ever read, so Create runs once per slot.
        Lazy<Task<GameEffect>> slot = _effects.GetOrAdd(key, k => new Lazy<Task<GameEffect>>(() => Create(k)));
        if (slot.IsValueCreated && slot.Value is { IsFaulted: true } or { IsCanceled: true })
        {
            // An earlier attempt failed: drop it and start a new one.
            _effects.TryRemove(new KeyValuePair<string, Lazy<Task<GameEffect>>>(key, slot));
            // The removal matches the slot as well as the key, so a newer slot another caller has
            // already put in stays.
            slot = _effects.GetOrAdd(key, k => new Lazy<Task<GameEffect>>(() => Create(k)));
        }

        Task<GameEffect> effect = slot.Value;
        // Drops a load that ends faulted or cancelled even if nobody asks again. Because it
        // matches the slot, repeated removals never touch a newer one.
        effect.ContinueWith(
            _ => _effects.TryRemove(new KeyValuePair<string, Lazy<Task<GameEffect>>>(key, slot)),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return effect;
    }

    private Task<GameEffect> Create(string key)
    {
        ShaderProgram program;
        try
        {
            program = Source.Get(key);
        }
        catch (Exception thrown) when (thrown is not OutOfMemoryException)
        {
            // Returned, not thrown: a Lazy keeps a thrown exception for good, while a faulted task
            // is replaced on the next request.
            return Task.FromException<GameEffect>(thrown);
        }
        return _gpu.Enqueue(device => new GameEffect(program, new Effect(device, program.Bytecode)));
    }

    private volatile bool _disposed;

    /// <summary>
    /// Disposes every effect that finished loading, and makes any later <see cref="Load"/> throw.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        foreach (Task<GameEffect> effect in _effects.Values.Where(l => l.IsValueCreated).Select(l => l.Value).Where(t => t.IsCompletedSuccessfully))
        {
            effect.Result.Dispose();
        }
    }
}
