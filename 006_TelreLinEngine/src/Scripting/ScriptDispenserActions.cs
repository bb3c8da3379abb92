using System.Numerics;
using TelreLin.Content.Levels;
using TelreLin.Gameplay.Entities;
using TelreLin.Physics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Creates a dispenser at a spawn area's place, fed with a pool of enemy kinds and a pool of
/// amounts paired by position.
/// </summary>
public sealed class SpawnDispenserAction : ScriptAction {
	/// <inheritdoc/>
	public override void Replay() => this.Execute();

	/// <summary>The spawn area the dispenser is placed at.</summary>
	public string Area { get; set; } = "";

	/// <summary>The enemy kinds it feeds out, without the directory; comma-separated.</summary>
	public string Types { get; set; } = "";

	/// <summary>The amounts it feeds out, paired with the types; comma-separated.</summary>
	public string Amount { get; set; } = "";

	/// <summary>The unique id given to the dispenser; empty for none.</summary>
	public string Id { get; set; } = "";

	/// <summary>Where it begins feeding enemies out, in seconds.</summary>
	public float Time { get; set; }

	/// <summary>Which kind of dispenser is spawned.</summary>
	public Dispensers Model { get; set; }

	/// <summary>Whether the dispenser starts feeding out; false holds it for an activatedispenser.</summary>
	public bool Active { get; set; } = true;

	/// <summary>
	/// Kinds and counts are matched up by position. Their lengths are not compared here.
	/// </summary>
	private string[] kinds = Array.Empty<string>();
	private int[] counts = Array.Empty<int>();

	// The kinds are resolved to their asset keys, the amounts are parsed into numbers, and the
	// time is checked when the level is loaded.
	/// <inheritdoc/>
	public override void Initialize() {
		// Blank entries and surrounding spaces are dropped. For example, "goblin, ,orc" gives two
		// kinds: "data/characters/goblin" and "data/characters/orc".
		this.kinds = this.Types.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Select(type => $"data/characters/{type}")
			.ToArray();

		try {
			// Parsed with the invariant culture, so the amounts read the same whatever the
			// machine's locale.
			this.counts = this.Amount.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(amount => int.Parse(amount, System.Globalization.CultureInfo.InvariantCulture))
				.ToArray();
		} catch(Exception ex) when(ex is FormatException or OverflowException) {
			// The raw attribute text is put in the load error, and the parse exception is kept as
			// its inner exception.
			throw new System.IO.InvalidDataException(
				$"<spawnDispenser amount=\"{this.Amount}\">: {ex.Message}", ex);
		}

		// A NaN or infinite start time fails the level load, so Execute never sees one.
		if(!float.IsFinite(this.Time))
			throw new System.IO.InvalidDataException("<spawnDispenser>: the time must be finite");
	}

	protected override void Execute() {
		EntityManager entities = this.Scene.World.Entities;

		// Only the host spawns, and nothing is spawned at 512 entities or while physics is
		// stepping. A skipped call is simply dropped and is not retried here.
		if(!this.Scene.IsHost || entities.Entities.Count >= EntityManager.Capacity
		   || this.Scene.World.Physics.IsStepping)
			return;

		// Taken once, so the dispenser stands and faces where the placement said.
		Matrix4x4 placement = this.Scene.Places.Placement(Hash(this.Area), this.Scene.Random);
		// The segment runs from one unit above the placement down to three units below it. A hit
		// snaps the dispenser to that ground; with no hit it stays at the placement's own
		// position.
		Vector3 ground = placement.Translation + Vector3.UnitY;
		SegmentHit? hit = this.Scene.World.Physics.CastSegment(
			ground, ground - Vector3.UnitY * 4.0f, null, true);
		Vector3 at = hit is { } found ? found.Position : placement.Translation;

		// Raised 1.75 above the chosen point. The seed is drawn from the scene's random source, so
		// each dispenser gets its own sequence.
		var dispenser = new Dispenser(
			this.Scene.World.Physics, this.Model, at + Vector3.UnitY * 1.75f,
			ScriptPlaces.Forward(placement), this.kinds, this.counts, this.Time,
			this.Active, this.Scene.Random.Next());

		// When the add throws, the dispenser's body is taken out of the physics world before the
		// exception is rethrown.
		try {
			entities.Add(dispenser);
		} catch {
			this.Scene.World.Physics.Remove(dispenser.Body);
			throw;
		}

		// Set only after the add has succeeded. An empty id leaves the dispenser's own default.
		if(this.Id.Length > 0) dispenser.UniqueId = Hash(this.Id);
	}
}

/// <summary>Starts feeding enemies out of a dispenser.</summary>
public sealed class ActivateDispenserAction : ScriptAction {
	/// <inheritdoc/>
	public override void Replay() => this.Execute();

	/// <summary>The unique id of the dispenser to activate.</summary>
	public string Id { get; set; } = "";

	/// <summary>The spawn area the dispensers stand in.</summary>
	public string Area { get; set; } = "";

	/// <summary>Which kind of dispenser to activate.</summary>
	public Dispensers Type { get; set; }

	/// <summary>The order summoned enemies are given.</summary>
	public TelreLin.Gameplay.AI.Order Order { get; set; } = TelreLin.Gameplay.AI.Order.Attack;

	/// <summary>What the enemies the dispenser feeds out are made to react to.</summary>
	public TelreLin.Gameplay.AI.ReactTo ReactTo { get; set; }

	protected override void Execute() {
		// An empty id does nothing. An entity found under the id that is not a Dispenser is
		// ignored.
		if(this.Id.Length > 0) {
			if(this.Scene.World.Entities.FindByUniqueId(Hash(this.Id)) is Dispenser found)
				found.Activate(this.Order, this.ReactTo);
		}
	}
}
