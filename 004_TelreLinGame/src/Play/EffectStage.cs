using System.Threading.Tasks;
using TelreLin.Content.Particles;
using TelreLin.Engine.Particles;

namespace TelreLin.Game.Play;

/// <summary>
/// Gives particle effects their home on the main thread: commands arrive on the effect channel, the
/// running instances live here, and ended ones are reported back on the channel. The bundles load off it.
/// </summary>
public sealed class EffectStage
{
    /// <summary>A hitch ends, it does not vanish — so no update advances more than a tenth of a second.</summary>
    public const float MaxStep = 0.1f;

    readonly Task<EffectLibrary> library;
    readonly EffectChannel channel;
    readonly Dictionary<long, VisualEffectInstance> running = new();
    readonly HashSet<string> missing = new(StringComparer.OrdinalIgnoreCase);

    public EffectStage(Task<EffectLibrary> library, EffectChannel channel)
    {
        this.library = library ?? throw new ArgumentNullException(nameof(library));
        this.channel = channel ?? throw new ArgumentNullException(nameof(channel));
        Pool = new ParticlePool(32768);
    }

    public ParticlePool Pool { get; }

    /// <summary>
    /// False until the bundles are loaded — commands wait in the channel's queues until <see cref="Step"/>
    /// can apply them.
    /// </summary>
    public bool IsReady => library.IsCompleted;

    /// <summary>The displays that are running.</summary>
    public int Running => running.Count;

    /// <summary>A message when the bundles failed — nothing else will ever come.</summary>
    public string? Error =>
        library.IsFaulted ? library.Exception?.GetBaseException().Message : null;

    /// <summary>The asset paths asked for that do not exist, so one missing file does not go unnoticed.</summary>
    public IReadOnlyCollection<string> Missing => missing;

    public void Step(float dt)
    {
        if (!library.IsCompleted)
            return; // bundles still loading — the commands keep
        // A failed or cancelled load leaves this null, so every Start ends at once while particles
        // still spawn.
        var effects = library.IsCompletedSuccessfully ? library.Result : null;

        // Commands are drained before the update, so an effect started this step also advances
        // this step.
        while (channel.Commands.TryDequeue(out var command))
            Apply(effects, command);

        // A negative step is clamped to zero as well, so time never runs backwards.
        dt = Math.Clamp(dt, 0f, MaxStep);
        // The copy lets finished entries be removed while looping; removing from the dictionary
        // being enumerated would throw.
        foreach (var (id, instance) in running.ToList())
        {
            instance.Update(dt, Pool);
            if (!instance.IsActive)
            {
                running.Remove(id);
                channel.Ended.Enqueue(id);
            }
        }
        Pool.Update(dt);
    }

    void Apply(EffectLibrary? effects, EffectCommand command)
    {
        switch (command.Kind)
        {
            case EffectCommandKind.Start:
                // A null effect name is looked up as the empty name but is never recorded as
                // missing.
                if (effects is not null && effects.TryGet(command.Effect ?? "", out var look))
                {
                    // The seed follows the id, so the same id gives the same pattern. Id 3 gives
                    // seed 23757; the long is cut to int first, and the product wraps rather than
                    // throws.
                    var instance = new VisualEffectInstance(look, seed: (int)command.Id * 7919);
                    instance.Start(ModelCache.Xna(command.World));
                    // A repeated id replaces the earlier instance without stopping it or reporting
                    // it on Ended.
                    running[command.Id] = instance;
                }
                else
                {
                    if (command.Effect is not null)
                        missing.Add(command.Effect);
                    // A start that cannot run is reported as ended at once, so whoever waits on it
                    // is not left waiting.
                    channel.Ended.Enqueue(command.Id);
                }
                break;
            case EffectCommandKind.Move:
                // A move for an id that is not running is dropped.
                if (running.TryGetValue(command.Id, out var moved))
                    moved.Move(ModelCache.Xna(command.World));
                break;
            case EffectCommandKind.Particle:
                var particle = command.Particle;
                Pool.Spawn(ref particle);
                break;
            case EffectCommandKind.Stop:
                // A stopped effect leaves the running set here, so the update loop never reports
                // it on Ended.
                if (running.Remove(command.Id, out var stopped))
                    stopped.Stop();
                break;
        }
    }
}
