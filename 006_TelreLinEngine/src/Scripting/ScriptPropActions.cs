using System.Numerics;
using TelreLin.Content.Levels;
using TelreLin.Gameplay;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Props;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Spawns an animated prop at a spawn area's place, once; it is spawned again only after the
/// last one has died or left the world.
/// </summary>
public sealed class SpawnAnimPropAction : ScriptAction {
	/// <summary>
	/// The prop this action last spawned. It is kept so that another one is not spawned while it
	/// lives.
	/// </summary>
	PhysicsProp? last;

	protected override void Execute() {
		GameWorld world = this.Scene.World;

		// Skipped while the last prop is alive and still held by an entity manager.
		if(this.last is not null && !this.last.IsDead && this.last.Manager is not null) return;
		// Also skipped on a peer that is not the host, once physics is disposed, while it is
		// stepping, or at 512 entities.
		if(!this.Scene.IsHost || world.Physics.IsDisposed || world.Physics.IsStepping
		   || world.Entities.Entities.Count >= EntityManager.Capacity)
			return;

		// Missing assets or a missing fixture spawn nothing, and the previous prop reference is
		// kept.
		PropTemplate? template = this.Scene.Assets?.Prop($"data/animatedprops/{this.Object}");
		if(template is null) return;

		// bool.TryParse ignores case and surrounding spaces, so "True" counts as true. Empty text
		// or "yes" fails to parse and counts as false.
		bool hittable = bool.TryParse(this.Damageable, out bool damageable) && damageable;
		bool gravity = bool.TryParse(this.Gravity, out bool falls) && falls;
		// `with` makes a copy, so the loaded template is not changed. Zero hit points marks the
		// prop as not damageable. It moves only if both the fixture and the Gravity attribute
		// allow it.
		template = template with {
			MaxHitPoints = hittable ? template.MaxHitPoints : 0.0f,
			Movable = gravity && template.Movable
		};

		// Placement draws from the scene's random source.
		this.last = ScriptProps.Place(world, template, this.Scene.Places.Placement(Hash(this.Area), this.Scene.Random));

		// The id is set only when one is given.
		if(this.Id.Length > 0) this.last.UniqueId = Hash(this.Id);
		PhysicsProp entity = this.last;

		// An empty trigger name gives zero rather than a hash.
		entity.OnDeathTrigger = this.OnDeath.Length > 0 ? Hash(this.OnDeath) : 0;
		entity.OnDamageTrigger = this.OnDamage.Length > 0 ? Hash(this.OnDamage) : 0;
	}

	/// <summary>The spawn area the prop is placed at.</summary>
	public string Area { get; set; } = "";

	/// <summary>The animated prop fixture, without its directory.</summary>
	public string Object { get; set; } = "";

	/// <summary>The trigger fired when the prop is destroyed.</summary>
	public string OnDeath { get; set; } = "";

	/// <summary>The trigger fired when the prop is damaged.</summary>
	public string OnDamage { get; set; } = "";

	/// <summary>The unique id to give the prop.</summary>
	public string Id { get; set; } = "";

	/// <summary>The animation given to the prop.</summary>
	public string Animation { get; set; } = "";

	/// <summary>Whether the prop can be damaged, as "true" or "false".</summary>
	public string Damageable { get; set; } = "";

	/// <summary>Whether the prop falls and moves, as "true" or "false".</summary>
	public string Gravity { get; set; } = "";
}

/// <summary>
/// Spawns a clone of each playing wizard, at a locator of its own.
/// </summary>
public sealed class SpawnCloneWizardsAction : ScriptAction {
	/// <summary>
	/// Read once at load. The same array is given to every clone.
	/// </summary>
	AiEvent[] events = Array.Empty<AiEvent>();

	/// <inheritdoc/>
	public override void Replay() => this.Execute();

	/// <summary>
	/// Whether the clones stay in the world after they die, instead of being removed.
	/// </summary>
	public bool NeverRemove { get; set; }

	/// <summary>
	/// Rejects a non-finite speed when the level is loaded, rather than when it is spawned, and
	/// reads the events the clones are given.
	/// </summary>
	public override void Initialize() {
		// A NaN or infinite speed fails the level load instead of reaching a clone's orders.
		if(!float.IsFinite(this.Speed)) throw new System.IO.InvalidDataException(
			"<spawnCloneWizards>: speed must be finite");

		// With no node the clones get no events.
		this.events = this.Node is { } node ? ScriptEvents.Read(node, this.Scene.Places, this.Scene.Random) : Array.Empty<AiEvent>();
	}

	protected override void Execute() {
		EntityManager entities = this.Scene.World.Entities;
		// Only the host spawns clones. A missing session means no players.
		IEnumerable<Gameplay.Player> players = this.Scene.IsHost
			? this.Scene.World.Session?.Players ?? Enumerable.Empty<Gameplay.Player>()
			: Enumerable.Empty<Gameplay.Player>();

		foreach(Gameplay.Player player in players) {
			// Checked per player, so the 512-entity cap or a physics step can stop spawning
			// partway through the list. Players with an id of 4 or more get no clone.
			if(player is null || !player.Playing || player.Avatar is not Character model
			   || model.IsDead || player.Id >= 4
			   || entities.Entities.Count >= EntityManager.Capacity
			   || this.Scene.World.Physics.IsStepping)
				continue;

			// Each clone stands at the locator named after the area and its player's id; without
			// one, at the origin.
			Matrix4x4 locator = this.Scene.Places.LocatorTransform(Hash(this.Area + player.Id)) ?? Matrix4x4.Identity;

			// The clone is raised by half the template's Length plus its Radius. For example, a
			// length of 1 and a radius of 0.5 put it 1.0 above the locator. Its own Random is
			// seeded from the scene's source.
			var clone = new Character(model.Template, this.Scene.World.Physics,
				locator.Translation + Vector3.UnitY * (model.Template.Length / 2.0f + model.Template.Radius),
				1, new System.Random(this.Scene.Random.Next()), model.Animator?.Animations);
			entities.Add(clone);

			// The player's id is appended to the id. For example, "clonewizard" and player 2 give
			// "clonewizard2".
			clone.UniqueId = Hash(this.Id + player.Id);
			this.Dress(clone, locator);
		}
	}

	/// <summary>
	/// What a clone wizard is after it has been spawned and added to the entity manager: given
	/// its triggers and its orders, turned to face the way its locator faces, and given the
	/// animations the level asked for.
	/// </summary>
	private void Dress(Character clone, Matrix4x4 locator) {
		// Every clone starts at a health of 1.0, whatever the original wizard has.
		clone.SetHealth(1.0f);

		clone.OnDeathTrigger = this.OnDeath.Length > 0 ? Hash(this.OnDeath) : 0;
		clone.OnDamageTrigger = this.OnDamage.Length > 0 ? Hash(this.OnDamage) : 0;

		// A clone without a Mind gets no orders. Each empty name becomes zero instead of being
		// hashed.
		clone.Mind?.Give(
			new GiveOrderSpec(
				this.Order, this.ReactTo, this.Reaction,
				this.PriorityTarget.Length > 0 ? Hash(this.PriorityTarget) : 0,
				this.PriorityAbility,
				this.Trigger.Length > 0 ? Hash(this.Trigger) : 0,
				this.events,
				this.TargetArea.Length > 0 ? Hash(this.TargetArea) : 0,
				this.Speed,
				null,
				null
			), false
		);
		clone.Dialog = this.Dialog.Length > 0 ? Hash(this.Dialog) : 0;

		clone.Body.Face(ScriptPlaces.Forward(locator));

		// Empty, none, idle and idle_agg spawn the clone without a rise; anything else is played
		// as its rise, after which the idle animation follows on its own.
		clone.RemoveAfterDeath = !this.NeverRemove;

		bool plain = this.SpawnAnimation.Length == 0 || this.SpawnAnimation is "none" or "idle" or "idle_agg";
		// The rise is played only for a named animation other than the plain ones.
		if(!plain) clone.RiseWith(this.SpawnAnimation);

		if(this.IdleAnimation.Length > 0 && this.IdleAnimation is not "none") {
			clone.SpecialIdleAnimation = this.IdleAnimation;
			// The idle is forced only when no rise was played, so a rise is not cut short. With a
			// rise, the idle is only stored for later.
			if(plain) clone.ForceAnimation(this.IdleAnimation);
		}
	}

	/// <summary>
	/// The name the clones' locators begin with; each clone's locator has its player's id after it.
	/// </summary>
	public string Area { get; set; } = "";

	/// <summary>The area the wizards are sent to, when <see cref="Order"/> commands a place.</summary>
	public string TargetArea { get; set; } = "";

	/// <summary>The order the clones are given.</summary>
	public Order Order { get; set; } = TelreLin.Gameplay.AI.Order.Defend;

	/// <summary>What the clones are made to react to.</summary>
	public ReactTo ReactTo { get; set; } = TelreLin.Gameplay.AI.ReactTo.WeakerThan;

	/// <summary>The order given in reaction to something the clone has seen or heard.</summary>
	public TelreLin.Gameplay.AI.Order Reaction { get; set; } = TelreLin.Gameplay.AI.Order.Defend;

	/// <summary>The speed the clones are ordered to move at.</summary>
	public float Speed { get; set; } = 1.0f;

	/// <summary>The unique id given to each clone, with the player's id after it.</summary>
	public string Id { get; set; } = "clonewizard";

	/// <summary>The dialog the clones speak with.</summary>
	public string Dialog { get; set; } = "";

	/// <summary>The animation the clones return to when nothing else is in progress.</summary>
	public string IdleAnimation { get; set; } = "";

	/// <summary>The animation the clones arrive with.</summary>
	public string SpawnAnimation { get; set; } = "";

	/// <summary>A character or a type the clones prefer to fight; empty for none.</summary>
	public string PriorityTarget { get; set; } = "";

	/// <summary>An ability the clones prefer to use against the target.</summary>
	public int PriorityAbility { get; set; } = -1;

	/// <summary>The trigger given with the clones' orders.</summary>
	public string Trigger { get; set; } = "";

	/// <summary>The trigger fired when a clone dies.</summary>
	public string OnDeath { get; set; } = "";

	/// <summary>The trigger fired when a clone is damaged.</summary>
	public string OnDamage { get; set; } = "";
}
