using System;
using System.Collections.Generic;
using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// An oriented box of the level that conditions, triggers and actions measure against.
/// Its contents are rebuilt lazily from the entity manager on the next read.
/// </summary>
public sealed class ScriptArea
{
	readonly Quaternion inverse;
	readonly List<Entity> entities = [];
	readonly List<Character> characters = [];
	readonly Dictionary<string, int> types = new(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<int, int> factions = [];

	EntityManager? pending;
	bool everyone;
	int count;

	/// <summary>The extent of the box along each of its local axes.</summary>
	public Vector3 Sides { get; }

	/// <summary>The corner the box grows from along <see cref="Sides"/>.</summary>
	public Vector3 Corner { get; }

	/// <summary>The center of the box.</summary>
	public Vector3 Center => Corner + Vector3.Transform(Sides / 2f, Orientation);

	/// <summary>The orientation of the box, normalized before the inverse is taken.</summary>
	public Quaternion Orientation { get; }

	/// <summary>The authored id.</summary>
	public int Key { get; }

	/// <summary>The authored name, kept exactly as written.</summary>
	public string Name { get; }

	internal ScriptArea(int key, string name, Vector3 corner, Vector3 sides, Quaternion orientation)
	{
		Key = key;
		Name = name;
		Corner = corner;
		Sides = sides;
		// Normalizing keeps Transform a pure rotation, so local coordinates stay in world units.
		Orientation = Quaternion.Normalize(orientation);
		inverse = Quaternion.Inverse(Orientation);
	}

	/// <summary>
	/// The same list instance is returned each time and is refilled in place on the next rebuild.
	/// </summary>
	public IReadOnlyList<Entity> Entities
	{
		get
		{
			Fill();
			return entities;
		}
	}

	public IReadOnlyList<Character> Characters
	{
		get
		{
			Fill();
			return characters;
		}
	}

	/// <summary>
	/// Counts only characters that are alive or undying, so it can be less than Characters.Count.
	/// </summary>
	public int Count
	{
		get
		{
			Fill();
			return count;
		}
	}

	/// <summary>The number of counted characters whose template id matches, ignoring case.</summary>
	public int CountOf(string type)
	{
		Fill();
		return types.GetValueOrDefault(type);
	}

	/// <summary>
	/// A character in several of the asked factions is counted once per shared bit, so asking for
	/// two factions it belongs to counts it twice.
	/// </summary>
	public int CountOf(Factions faction)
	{
		Fill();
		var value = 0;
		// Only the low 16 bits are read, matching the bits Add records.
		for (var i = 0; i <= 15; i++)
		{
			if (((int) faction & (1 << i)) != 0)
				value += factions.GetValueOrDefault(1 << i);
		}
		return value;
	}

	/// <summary>
	/// The closest point of the box to the given point: the point is moved into the box's
	/// frame, clamped, and moved back.
	/// </summary>
	public Vector3 Closest(Vector3 point)
	{
		var local = Vector3.Transform(point - Corner, inverse);
		// Taking Min and Max with zero lets a negative side extend the box backwards from Corner:
		// Sides (-2, 1, 1) spans local x from -2 to 0.
		var clamped = Vector3.Clamp(local, Vector3.Min(Vector3.Zero, Sides), Vector3.Max(Vector3.Zero, Sides));
		return Corner + Vector3.Transform(clamped, Orientation);
	}

	/// <summary>Whether the entity sphere reaches the closest point, i.e. overlaps the box.</summary>
	public bool Holds(Entity entity) =>
		Vector3.Distance(Closest(entity.Position), entity.Position) <= entity.Radius;

	/// <summary>A random point inside the box.</summary>
	public Vector3 RandomPoint(Random random) =>
		Corner + Vector3.Transform(new(random.NextSingle() * Sides.X, random.NextSingle() * Sides.Y, random.NextSingle() * Sides.Z), Orientation);

	/// <summary>
	/// Marks the area to be rebuilt from the manager on the next read.  With
	/// <paramref name="everyone"/> set, every entity is admitted regardless of position.
	/// </summary>
	internal void Refill(EntityManager manager, bool everyone)
	{
		pending = manager;
		this.everyone = everyone;
	}

	/// <summary>
	/// Rebuilds the lists and counts from the pending manager, skipping players that
	/// ignore triggers.
	/// </summary>
	void Fill()
	{
		// Nothing to rebuild until Refill is called; the contents reflect the manager at the first
		// read after it, not at Refill time.
		if (pending is not { } manager)
			return;

		pending = null;
		entities.Clear();
		characters.Clear();
		types.Clear();
		factions.Clear();
		count = 0;

		var roster = manager.Entities;
		for (var i = 0; i < roster.Count; i++)
		{
			// Players ignoring triggers are left out even when everyone is set.
			if (roster[i] is Character { IsPlayer: true, IgnoresTriggers: true })
				continue;

			if (everyone || Holds(roster[i]))
				Add(roster[i]);
		}
	}

	void Add(Entity entity)
	{
		entities.Add(entity);
		if (entity is not Character character)
			return;

		characters.Add(character);

		// Dead characters stay listed but are only counted when their template is undying.
		if (character.IsDead && !character.Template.Undying)
			return;

		// Template ids differing only in case share one entry through the case-insensitive
		// comparer.
		types[character.Template.Id] = types.GetValueOrDefault(character.Template.Id) + 1;
		for (var i = 0; i <= 15; i++)
		{
			if (((int) character.Template.Factions & (1 << i)) != 0)
				factions[1 << i] = factions.GetValueOrDefault(1 << i) + 1;
		}
		count++;
	}
}
