using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Liquids;
using TelreLin.Gameplay.Navigation;
using TelreLin.Gameplay.Props;
using TelreLin.Gameplay.Spells.Magicks;
using TelreLin.Physics;
using System.Numerics;
namespace TelreLin.Gameplay.Entities;

public readonly record struct RemovedEntity(Entity Entity, NetId Id);

public sealed class EntityManager
{
	public const int Capacity = 512;
	public const float ShieldTolerance = 0.5f;
	public const uint LocalIds = 0x80000000;
	/// <summary>
	/// Each counter holds the last id it gave out, so the first server id is 1 and the first local
	/// one is 2^31 + 1.
	/// </summary>
	private uint lastId, lastLocalId = LocalIds;
	private readonly List<Entity> entities = [];
	private readonly List<IShield> shields = [];
	private readonly Dictionary<NetId, Entity> byId = [];
	private readonly Dictionary<int, Entity> byName = [];
	private bool busy;
	private readonly EntityGrid grid = new();
	public AiManager Minds { get; } = new();
	public List<Liquid> Liquids { get; } = [];
	private float timeModifier = 1, timeMultiplier = 1;
	public IReadOnlyList<Entity> Entities => entities;
	public IReadOnlyList<IShield> Shields => shields;
	public GameSession? Session { get; set; }
	public bool Indoors { get; set; }
	public IAiPlaces? Places { get; set; }
	public NavMesh? NavMesh { get; set; }
	// Where a body should stand: the nearest walkable point, or the point itself without a nav mesh.
	public Vector3 Walkable(Vector3 point, NavMovement abilities = NavMovement.Default) => NavMesh?.NearestOr(point, abilities) ?? point;
	public IBestiary? Bestiary { get; set; }
	public float TimeModifier { get => timeModifier;
		set => timeModifier = value > 0 && value <= 1 && float.IsFinite(value) ? value : throw new ArgumentOutOfRangeException(nameof(value), value, "must be in (0, 1]"); }
	public float TimeMultiplier { get => timeMultiplier;
		set => timeMultiplier = value > 0 && value <= 1 && float.IsFinite(value) ? value : throw new ArgumentOutOfRangeException(nameof(value), value, "must be in (0, 1]"); }

	// A sound or particle an entity asked for: the client owns the assets, so subscribers do the playing.
	public event Action<Entity, AnimationCue>? Cue;
	internal void RaiseCue(Entity source, AnimationCue cue) => Cue?.Invoke(source, cue);

	// A model animation point a character reached: the level scripts bound to its number react.
	public event Action<Entity, int>? ScriptTrigger;
	internal void RaiseScriptTrigger(Entity source, int trigger) => ScriptTrigger?.Invoke(source, trigger);

	public NetId Add(Entity entity)
	{
		ArgumentNullException.ThrowIfNull(entity);
		if (entity.Manager == this)
			return entity.Id; // adding again is a no-op
		// This cannot wrap, because lastId stays below 2^31.
		var id = new NetId(lastId + 1);
		// The 2^31 upward are the local id space.
		if (id.Value >= LocalIds)
			throw new InvalidOperationException("the server's ids are used up");
		Admit(entity, id);
		lastId = id.Value;
		return id;
	}

	// An entity only this machine sees: ids from 2^31 up.
	public NetId AddLocal(Entity entity)
	{
		ArgumentNullException.ThrowIfNull(entity);
		if (entity.Manager == this)
			return entity.Id;
		// Checked before adding one, which would otherwise wrap to zero.
		if (lastLocalId == uint.MaxValue)
			throw new InvalidOperationException("the local ids are used up");
		var id = new NetId(lastLocalId + 1);
		Admit(entity, id);
		lastLocalId = id.Value;
		return id;
	}

	// One the world names: only a server id, and the ids handed out later count on past it.
	public void Add(Entity entity, NetId id)
	{
		ArgumentNullException.ThrowIfNull(entity);
		if (id.IsNone || id.Value >= LocalIds)
			throw new ArgumentOutOfRangeException(nameof(id), id, "not a server id");
		if (entity.Manager == this && entity.Id == id)
			return;
		Admit(entity, id);
		// Max keeps a low explicit id from winding the counter back, so the counted Add never
		// reaches an id already handed out.
		lastId = Math.Max(lastId, id.Value);
	}

	private void Admit(Entity entity, NetId id)
	{
		// Every check runs before any change, so a throw leaves the manager as it was. An entity
		// in another manager, or here under another id, ends up here.
		if (entity.Manager != null)
			throw new InvalidOperationException($"the entity is already in a manager as {entity.Id}");
		if (byId.ContainsKey(id))
			throw new InvalidOperationException($"{id} is taken");
		if (entities.Count >= Capacity)
			throw new InvalidOperationException($"the manager holds at most {Capacity} entities");
		(entity.Id, entity.Manager) = (id, this);
		entities.Add(entity);
		byId.Add(id, entity);
		// A later entity with the same unique id takes the name over.
		if (entity.UniqueId != 0) byName[entity.UniqueId] = entity;
		if (entity is IShield shield) shields.Add(shield);
		if (entity is Character { Mind: { } mind }) Minds.Add(mind);
		entity.OnAdded();
	}

	public bool Contains(Entity? entity) => entity != null && entity.Manager == this;

	public Entity? Find(NetId id) => byId.GetValueOrDefault(id);

	public Entity? FindByUniqueId(int uniqueId) => uniqueId == 0 ? null : byName.GetValueOrDefault(uniqueId);

	public void Update(float dt)
	{
		// The negated compare also rejects NaN.
		if (!(dt > 0) || !float.IsFinite(dt))
			throw new ArgumentOutOfRangeException(nameof(dt), dt, "the time step must be positive");
		// Add is not guarded, so entities may be added while this runs, but removing, clearing and
		// storing throw.
		using var _ = Busy();
		// Indexed: an update may add entities, which land past this pass.
		for (int p = 0; p < entities.Count; p++)
			entities[p].Update(dt);
	}

	// Clears the busy flag when disposed.
	private readonly struct Guard(EntityManager manager) : IDisposable { public void Dispose() => manager.busy = false; }

	public IReadOnlyList<RemovedEntity> RemoveDead()
	{
		using var _ = Busy();
		// The id is kept here because Release clears it.
		var removed = entities.Where(e => e.IsRemovable).Select(e => new RemovedEntity(e, e.Id)).ToList();
		if (removed.Count > 0)
		{
			// Reference equality, so an overridden Equals cannot drop another entity.
			var dead = removed.Select(r => r.Entity).ToHashSet(ReferenceEqualityComparer.Instance);
			// Out of the list before the hooks run, so an entity a hook re-adds is not removed
			// with the rest.
			entities.RemoveAll(dead.Contains);
			removed.ForEach(r => Release(r.Entity));
		}
		return removed;
	}

	public void Clear()
	{
		using var _ = Busy();
		var dropped = entities.ToList();
		entities.Clear();
		dropped.ForEach(Release);
		// Rebuilt after the hooks, so anything they re-added gets placed. The time fields are
		// reset directly, not through the checked setters.
		grid.Rebuild(entities);
		(timeMultiplier, timeModifier) = (1, 1);
	}

	// Leaves the manager first, so the removal hook sees a manager-less entity and may re-add it.
	private void Release(Entity entity)
	{
		// The caller takes the entity out of the list first, and this only clears the lookups.
		Unregister(entity);
		entity.Manager = null;
		entity.OnRemoved();
		if (entity.Manager == null) // no hook re-added it
			entity.Id = NetId.None;
	}

	private void Unregister(Entity entity)
	{
		byId.Remove(entity.Id);
		if (entity.UniqueId != 0 && byName.TryGetValue(entity.UniqueId, out var named) && named == entity)
			byName.Remove(entity.UniqueId);
		if (entity is IShield shield)
			shields.Remove(shield);
		if (entity is Character { Mind: { } mind })
			Minds.Remove(mind);
	}

	// The old name is dropped only while it still points here; the new one goes to this entity.
	internal void Rename(Entity entity, int oldName)
	{
		if (oldName != 0 && byName.TryGetValue(oldName, out var named) && named == entity)
			byName.Remove(oldName);
		if (entity.UniqueId != 0)
			byName[entity.UniqueId] = entity;
	}

	public bool IsBusy => busy;
	private Guard Busy()
	{
		// Not re-entrant, and the guard clears the flag even when the work throws.
		if (busy)
			throw new InvalidOperationException("the manager is already updating or removing");
		busy = true;
		return new Guard(this);
	}

	// Buckets the entities once per step for the queries after it.
	public void RebuildGrid() => grid.Rebuild(entities);

	public List<Entity> Query(Vector3 center, float radius, bool ignoreProtected = false, bool ignoreY = false)
	{
		CheckQuery(center, radius);
		// The candidates come from the last rebuild; the distance test uses the current positions.
		var flat = ignoreY ? center with { Y = 0 } : center;
		// Contains drops entities removed since the rebuild. With ignoreY both heights count as
		// zero.
		var candidates = grid.Near(center, radius).Where(e => Contains(e) && !e.IsDead && Dist(flat, e.Position, ignoreY) <= radius + e.Radius).ToList();
		if (ignoreProtected)
			foreach (var shield in candidates.OfType<IShield>().ToList())
				candidates.RemoveAll(e => e != shield && Hidden(shield, flat, e));
		return candidates;
	}

	/// <summary>
	/// A block whose reached point lies within 0.001 of the centre does not hide the entity.
	/// </summary>
	private static bool Hidden(IShield shield, Vector3 center, Entity entity) =>
		!entity.IsDamageable || shield.Blocks(center, entity.Position, ShieldTolerance, out var reached) && Vector3.DistanceSquared(reached, center) > 1e-6f;

	private static float Dist(Vector3 center, Vector3 position, bool ignoreY) =>
		Vector3.Distance(center, ignoreY ? position with { Y = 0 } : position);

	public Entity? Closest(Vector3 center, float radius, Entity? caster = null, bool ignoreProtected = false)
	{
		CheckQuery(center, radius); // the squared compare below would else pass everything as a NaN, and accept an infinite reach
		Entity? best = null;
		float bestSquared = float.MaxValue;
		foreach (var entity in grid.Near(center, radius))
		{
			if (!Contains(entity) || !entity.IsDamageable || entity.IsDead || ReferenceEquals(entity, caster))
				continue;
			float squared = Vector3.DistanceSquared(entity.Position, center);
			float reach = radius + entity.Radius;
			// Reach can be negative when an entity's radius is negative. An equal distance keeps
			// the earlier entity.
			if (reach < 0 || squared > reach * reach || squared >= bestSquared)
				continue;
			// Unlike Query, this tests every shield, not only the candidates, and measures in
			// three dimensions.
			if (ignoreProtected && shields.Any(shield => shield.Blocks(center, entity.Position, ShieldTolerance, out _)))
				continue;
			(best, bestSquared) = (entity, squared);
		}
		return best;
	}

	private static void CheckQuery(Vector3 center, float radius)
	{
		if (!float.IsFinite(center.X) || !float.IsFinite(center.Y) || !float.IsFinite(center.Z))
			throw new ArgumentOutOfRangeException(nameof(center), center, "must be finite");
		if (!(radius >= 0) || !float.IsFinite(radius))
			throw new ArgumentOutOfRangeException(nameof(radius), radius, "must be finite and not negative");
	}

	// The first sphere shield that holds the entity's position.
	public bool IsProtectedByShield(Entity entity, out IShield? shield)
	{
		ArgumentNullException.ThrowIfNull(entity);
		// Strictly inside, so a position on the surface is not protected. Shields are tried in the
		// order they were added.
		shield = shields.FirstOrDefault(s => s.IsSphere && Vector3.DistanceSquared(entity.Position, s.Position) < s.Radius * s.Radius);
		return shield != null;
	}

	// Empties the manager: the players come back as the party and, with keep, the kept entities too, withdrawn rather than removed.
	public (IReadOnlyList<Entity> Party, IReadOnlyList<Entity> Kept) Store(bool keep)
	{
		using var _ = Busy();
		var party = new List<Entity>();
		var kept = new List<Entity>();
		// The list is emptied before any hook runs and the grid rebuilt after, so entities a hook
		// re-adds stay and get placed.
		var everything = entities.ToList();
		entities.Clear();
		foreach (var entity in everything)
		{
			// Players are withdrawn even when removable. Other entities are withdrawn only with
			// keep, while not removable and of a kept kind.
			if (entity is Character { IsPlayer: true } || (keep && !entity.IsRemovable && IsKept(entity)))
			{
				// Withdrawn entities lose their id and skip OnRemoved.
				Withdraw(entity);
				(entity is Character { IsPlayer: true } ? party : kept).Add(entity);
			}
			else
				Release(entity);
		}
		grid.Rebuild(entities);
		return (party, kept);
	}

	// Resumes the bodies a stored entity suspended and adds it again.
	public void Restore(Entity entity)
	{
		ArgumentNullException.ThrowIfNull(entity);
		foreach (var body in entity.Bodies)
			if (body.IsRemoved)
				throw new InvalidOperationException("an entity whose body is gone cannot come back");
			else body.Resume();
		// The entity gets a fresh server id, even if it had a local one before.
		Add(entity);
	}

	public void Discard(Entity entity)
	{
		ArgumentNullException.ThrowIfNull(entity);
		if (entity.Manager != null)
			throw new InvalidOperationException("the entity is in a manager: remove it there");
		// For an entity that was stored and never restored, so it still gets its removal hook.
		entity.OnRemoved();
	}

	// What a kept world holds on to: props, living characters that were not summoned, pickable items, books and eggs nobody summoned.
	private static bool IsKept(Entity entity) => entity switch
	{
		PhysicsProp => true,
		Character character => !character.IsSummoned && (character.HitPoints > 0 || character.IsUndying),
		WorldItem item => item.IsPickable,
		BookOfMagick => true,
		ElementalEgg egg => egg.Summoner == null,
		_ => false,
	};

	private void Withdraw(Entity entity)
	{
		Unregister(entity);
		(entity.Manager, entity.Id) = (null, NetId.None);
		entity.OnWithdrawn();
		foreach (var body in entity.Bodies)
			if (!body.IsRemoved)
				body.Suspend();
	}
}
