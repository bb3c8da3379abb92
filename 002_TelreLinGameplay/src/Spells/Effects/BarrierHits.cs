using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
/// The memory of which entities a cast's chain of barriers has struck. One instance is shared by a cast's balls; <see cref="Tick" /> ages the memory only when called by the first ball that has joined.
/// </summary>
public sealed class BarrierHits : IHitList
{
    /// <summary>How long a struck entity is remembered, in seconds.</summary>
    public const float Memory = .25f;

    /// <summary>
    /// Keyed by reference, so entities are told apart by instance.
    /// </summary>
    private readonly Dictionary<Entity, float> times = new(ReferenceEqualityComparer.Instance);
    private readonly List<Barrier> barriers = [];

    /// <summary>The entities struck, awaiting expiry.</summary>
    public IReadOnlyCollection<Entity> Struck => times.Keys;

    /// <summary>Whether <paramref name="entity" /> is still remembered as struck.</summary>
    public bool Contains(Entity entity) => times.ContainsKey(entity);

    /// <summary>Remembers <paramref name="entity" /> for <see cref="Memory" /> seconds from now.</summary>
    public void Add(Entity entity) => times.TryAdd(entity, Memory);

    internal void Join(Barrier barrier) => barriers.Add(barrier);

    internal void Leave(Barrier barrier) => barriers.Remove(barrier);

    internal void Tick(Barrier barrier, float dt)
    {
        // Only the first ball that joined ages the memory; when it leaves the next takes over, and
        // with none joined nothing expires.
        if (barriers.Count == 0 || !ReferenceEquals(barriers[0], barrier)) return;
        // Copied first, since the loop removes keys.
        foreach (Entity entity in times.Keys.ToList())
        {
            times[entity] -= dt;
            if (times[entity] <= 0f) times.Remove(entity);
        }
    }
}
