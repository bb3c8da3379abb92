using System.Numerics;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Spawns characters from a "data/characters/" template in an area (<c>&lt;spawn type="goblin" area="..." nr="3"/&gt;</c>),
/// each given its triggers, its orders and the AI events nested in the node, as
/// <see cref="SpawnCloneWizardsAction"/> dresses its clones. A checkpoint keeps the hit points of
/// what the action spawned, and replaying it after a restore brings the living ones back with them.
/// </summary>
public class SpawnAction : ScriptAction
{
    /// <summary>The characters spawned since the last restore, in spawning order, the dead too.</summary>
    private readonly List<Character> spawned = [];

    /// <summary>The hit points a restored checkpoint carried, for <see cref="Replay"/> to spawn again.</summary>
    private List<float>? restored;

    /// <summary>Read once at load. The same array is given to every character spawned.</summary>
    private AiEvent[] events = [];

    /// <summary>The template, without its directory.</summary>
    public string Type { get; set; } = "";

    /// <summary>The locator or area the characters are spawned at.</summary>
    public string Area { get; set; } = "";

    /// <summary>How many are spawned on each run.</summary>
    public int Nr { get; set; } = 1;

    /// <summary>The unique id given to each character spawned; empty for none.</summary>
    public string Id { get; set; } = "";

    /// <summary>The order the characters are given; they attack unless told otherwise, as a dispenser's do.</summary>
    public Order Order { get; set; } = Order.Attack;

    /// <summary>What the characters are made to react to.</summary>
    public ReactTo ReactTo { get; set; }

    /// <summary>The order given in reaction to something a character has seen or heard; none keeps the order.</summary>
    public Order Reaction { get; set; }

    /// <summary>The area the characters are sent to, when the order commands a place.</summary>
    public string TargetArea { get; set; } = "";

    /// <summary>The speed the characters are ordered to move at.</summary>
    public float Speed { get; set; } = 1f;

    /// <summary>A character or a type the characters prefer to fight; empty for none.</summary>
    public string PriorityTarget { get; set; } = "";

    /// <summary>An ability the characters prefer to use against the target.</summary>
    public int PriorityAbility { get; set; } = -1;

    /// <summary>The trigger given with the characters' orders.</summary>
    public string Trigger { get; set; } = "";

    /// <summary>The trigger fired when one of the characters dies.</summary>
    public string OnDeath { get; set; } = "";

    /// <summary>The trigger fired when one of the characters is damaged.</summary>
    public string OnDamage { get; set; } = "";

    /// <summary>The dialog the characters speak with.</summary>
    public string Dialog { get; set; } = "";

    /// <summary>The animation the characters arrive with.</summary>
    public string SpawnAnimation { get; set; } = "";

    /// <summary>The animation the characters return to when nothing else is in progress.</summary>
    public string IdleAnimation { get; set; } = "";

    /// <summary>Whether the characters stay in the world after they die, instead of being removed.</summary>
    public bool NeverRemove { get; set; }

    /// <summary>
    /// Rejects a non-finite speed or a negative count when the level is loaded, and reads the
    /// events the characters are given.
    /// </summary>
    public override void Initialize()
    {
        if (!float.IsFinite(Speed) || Nr < 0)
        {
            throw new InvalidDataException($"<spawn type=\"{Type}\">: the speed must be finite and nr not negative");
        }
        events = Node is { } node ? ScriptEvents.Read(node, Scene.Places, Scene.Random) : [];
    }

    protected override void Execute()
    {
        if (Template() is not var (template, animations))
        {
            return;
        }
        // The cap and the physics step are checked for each character, so spawning can stop
        // partway through the count.
        for (int i = 0; i < Nr && CanSpawn(); i++)
        {
            Make(template, animations);
        }
    }

    /// <summary>
    /// Brings back, at the area, the characters the restored checkpoint saw alive, each with the
    /// hit points it had there. Without a restored state nothing is spawned.
    /// </summary>
    public override void Replay()
    {
        List<float>? hitPoints = restored;
        restored = null;
        if (hitPoints is null || Template() is not var (template, animations))
        {
            return;
        }
        foreach (float left in hitPoints.Where(h => h > 0))
        {
            if (!CanSpawn())
            {
                return;
            }
            Character character = Make(template, animations);
            if (character.MaxHitPoints > 0)
            {
                character.SetHealth(left / character.MaxHitPoints);
            }
        }
    }

    /// <summary>The hit points of every character spawned since the last restore; the dead have none left.</summary>
    protected override object? SaveTag() => spawned.Select(c => c.IsDead ? 0f : c.HitPoints).ToList();

    /// <summary>
    /// Keeps the hit points for <see cref="Replay"/>. The characters spawned before belong to the
    /// world the restore took down, so they are forgotten.
    /// </summary>
    protected override void LoadTag(object? tag)
    {
        spawned.Clear();
        restored = tag is List<float> hitPoints ? [.. hitPoints] : null;
    }

    /// <summary>
    /// Spawns one character of <paramref name="template"/> at a place drawn in <see cref="Area"/>,
    /// standing on it and facing its heading, and dresses it as the action says.
    /// </summary>
    protected Character Make(CharacterTemplate template, CharacterAnimations animations)
    {
        Matrix4x4 at = Scene.Places.Placement(Hash(Area), Scene.Random);
        // Raised by half the length plus the radius, so the feet rest on the place. Its own Random
        // is seeded from the scene's source.
        var character = new Character(template, Scene.World.Physics,
            at.Translation + Vector3.UnitY * (template.Length / 2f + template.Radius),
            1, new Random(Scene.Random.Next()), animations);
        Scene.World.Entities.Add(character);
        if (Id.Length > 0)
        {
            character.UniqueId = Hash(Id);
        }
        Dress(character, at);
        spawned.Add(character);
        return character;
    }

    /// <summary>Only the host spawns, under the entity cap, and never while the physics is stepping.</summary>
    private bool CanSpawn() => Scene.IsHost && Scene.World.Entities.Entities.Count < EntityManager.Capacity && !Scene.World.Physics.IsStepping;

    /// <summary>The template and animations of <see cref="Type"/> in the world's bestiary; null without one or an unknown type.</summary>
    private (CharacterTemplate, CharacterAnimations)? Template() =>
        Scene.World.Entities.Bestiary?.Find("data/characters/" + Type);

    private void Dress(Character character, Matrix4x4 at)
    {
        // Each empty name becomes zero instead of being hashed.
        character.OnDeathTrigger = OnDeath.Length > 0 ? Hash(OnDeath) : 0;
        character.OnDamageTrigger = OnDamage.Length > 0 ? Hash(OnDamage) : 0;
        // A character without a mind gets no orders.
        character.Mind?.Give(new GiveOrderSpec(Order, ReactTo, Reaction,
            PriorityTarget.Length > 0 ? Hash(PriorityTarget) : 0, PriorityAbility,
            Trigger.Length > 0 ? Hash(Trigger) : 0, events,
            TargetArea.Length > 0 ? Hash(TargetArea) : 0, Speed, null, null), false);
        character.Dialog = Dialog.Length > 0 ? Hash(Dialog) : 0;
        character.Body.Face(ScriptPlaces.Forward(at));
        character.RemoveAfterDeath = !NeverRemove;
        // Empty, none, idle and idle_agg spawn the character without a rise.
        bool plain = SpawnAnimation.Length == 0 || SpawnAnimation is "none" or "idle" or "idle_agg";
        if (!plain)
        {
            character.RiseWith(SpawnAnimation);
        }
        if (IdleAnimation.Length > 0 && IdleAnimation is not "none")
        {
            character.SpecialIdleAnimation = IdleAnimation;
            // Forced only without a rise, so a rise is not cut short.
            if (plain)
            {
                character.ForceAnimation(IdleAnimation);
            }
        }
    }
}
