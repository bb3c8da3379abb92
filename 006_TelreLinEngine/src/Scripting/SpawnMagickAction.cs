using System.IO;
using System.Numerics;

using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// <c>&lt;spawnMagick&gt;</c> (1.7b): places a book of a player magick in an area, for it to fall and stand waiting to be
/// <i>walked onto</i>, a puzzle level's whole mechanism for teaching a player a magick in the field. Distinct from
/// <c>unlockMagick</c>, which only grants it (1.7n).
/// </summary>
public sealed class SpawnMagickAction : ScriptAction
{
	#region Properties

	public MagickType Magick { get; set; }

	public string Area { get; set; } = "";

	/// <summary>
	/// Whether the book stays where it is spawned (<c>immovable</c>, true by default).
	/// </summary>
	public bool Immovable { get; set; } = true;

	/// <summary>
	/// The key this book's own pickup acts with (<c>&lt;spawnMagick&gt; onPickup=</c>), hashed with the legacy scheme as an
	/// event (1.7n). Taking the magick is the event the script waits for.
	/// </summary>
	public string OnPickup { get; set; } = "";

	/// <summary>
	/// The <c>&lt;uniqueId:string&gt;</c> (1.7b) the level adds after the fact to reach the book: an empty string gives the
	/// item no hook. When non-empty it hashes with the same legacy string hash and gives the spawned item that hash as
	/// its <c>UniqueId</c>, so a later action keyed on that hash finds it in the entity manager (<c>FindByUniqueId</c>)
	/// rather than the reference being stored.
	/// </summary>
	public string Id { get; set; } = "";

	/// <summary>
	/// The lifetime of the book, in seconds (<c>&lt;spawnMagick timeOut="40"&gt;</c>).
	/// </summary>
	public float TimeOut { get; set; }

	#endregion

	#region Methods

	public override void Initialize()
	{
		// Only magick values 1 to 34 are accepted, and TimeOut must be finite and not negative, so
		// 0 passes; a bad script fails here rather than when the action runs.
		if ((int)Magick is <= 0 or >= 35 || !float.IsFinite(TimeOut) || TimeOut < 0f)
		{
			throw new InvalidDataException($"<spawnMagick magick=\"{Magick}\">: not a player magick, or a bad time-out");
		}
	}

	protected override void Execute()
	{
		var entities = Scene.World.Entities;
		// As with every other thing the game spawns on its own: only on the host, not over the object cap, and
		// never while the level's own bodies are stepping.
		if (!Scene.IsHost || entities.Entities.Count >= EntityManager.Capacity || Scene.World.Physics.IsStepping)
		{
			return;
		}

		// The area name is hashed and a placement drawn with the scene's random source, so the
		// spot within the area can differ between runs.
		var position = Scene.Places.Placement(Hash(Area), Scene.Random).Translation;
		// An empty OnPickup gives trigger 0, meaning no pickup key.
		var book = new BookOfMagick(Scene.World.Physics, Magick, position, Immovable, default, TimeOut) { OnPickupTrigger = OnPickup.Length > 0 ? Hash(OnPickup) : 0 };
		entities.Add(book);
		// The unique id is set only after the book is in the entity manager; an empty Id leaves it
		// unset, so nothing can find the book by id.
		if (Id.Length > 0)
		{
			book.UniqueId = Hash(Id);
		}
	}

	#endregion
}
