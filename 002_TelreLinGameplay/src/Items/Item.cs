using System.Numerics;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Buffs;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Items;

/// <summary>
/// One instance of an item: its auras, its placement and the state of its melee, gun and
/// special use.
/// </summary>
public sealed class Item
{
    public const float GlanceTime = 0.25f;

    private readonly List<Entity> hit = new();
    /// <summary>
    /// This is false until the first placement and again after Held, so the next Place starts the
    /// tip fresh.
    /// </summary>
    private bool placed;

    public bool IsAttached { get; private set; } = true;

    public bool IsVisible { get; set; } = true;

    public Matrix4x4 Transform { get; private set; } = Matrix4x4.Identity;

    /// <summary>
    /// A fresh object per item, so its reference differs from every other item's.
    /// </summary>
    public object PassiveSource { get; } = new object();

    public Item(ItemTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        template.Validate();

        Template = template;
        // A template without melee or gun events gets empty groups, never null, and Guns.Begin
        // then finds nothing to fire.
        MeleeEvents = new EventGroups(template.Melee ?? Array.Empty<EventGroup>());
        GunEvents = new EventGroups(template.Gun?.Events ?? Array.Empty<EventGroup>());

        var auras = new List<ActiveAura>();
        // There is one active aura per template aura, in template order; a null list gives none.
        auras.AddRange((template.Auras ?? Array.Empty<Aura>()).Select(aura => new ActiveAura(aura)));
        Auras = new ReadOnlyList<ActiveAura>(auras);
    }

    /// <summary>
    /// The auras the item projects onto its holder; the list is fixed for the item's life
    /// and held in template order.
    /// </summary>
    public IReadOnlyList<ActiveAura> Auras { get; }

    /// <summary>
    /// The static data the item was created from.
    /// </summary>
    public ItemTemplate Template { get; }

    /// <summary>
    /// The template's weapon class.
    /// </summary>
    public WeaponClass WeaponClass => Template.WeaponClass;

    /// <summary>
    /// The translation of the item's current transform.
    /// </summary>
    public Vector3 Position => Transform.Translation;

    /// <summary>
    /// The item's first attachment point in world space at the current placement, and
    /// where it was at the placement before.
    /// </summary>
    public Vector3 Tip { get; private set; }
    public Vector3 LastTip { get; private set; }

    /// <summary>
    /// The item's events for its melee swings.
    /// </summary>
    public EventGroups MeleeEvents { get; }

    /// <summary>
    /// The item's events for the rounds it fires.
    /// </summary>
    public EventGroups GunEvents { get; }

    /// <summary>
    /// How accurately the owner is sighting the gun this shot: the gun template's accuracy
    /// times the accuracy the trigger was pulled with.
    /// </summary>
    public float GunAccuracy { get; internal set; }

    /// <summary>
    /// The ranged ability aiming this item, with its target.
    /// </summary>
    internal (RangedAbility Charge, Entity Target)? AimedBy { get; set; }

    /// <summary>
    /// The entities the current action has struck.
    /// </summary>
    public IReadOnlyList<Entity> HitList => hit;

    public void ClearHitList()
    {
        hit.Clear();
        NextToDamage = 0;
    }

    internal void AddHit(Entity entity) => hit.Add(entity);

    /// <summary>
    /// Rounds left in the gun's clip.
    /// </summary>
    public int Rounds { get; internal set; }

    /// <summary>
    /// Seconds until the next round.
    /// </summary>
    public float ShotTimer { get; internal set; }

    /// <summary>
    /// True while the owner holds the trigger and the timer counts towards the next round.
    /// </summary>
    public bool Firing { get; internal set; }

    /// <summary>
    /// Shots the gun has fired.
    /// </summary>
    public int Shots { get; internal set; }

    /// <summary>
    /// Reset along with the hit list.
    /// </summary>
    internal int NextToDamage { get; set; }

    /// <summary>
    /// The item's placement for the current frame: the model's world transform and the two
    /// places in it the hit test is taken off.
    /// </summary>
    internal void Place(Matrix4x4 transform)
    {
        Transform = transform;

        // The tip is taken off Attach0, while Guns aims from Attach1 toward it. Without an
        // attachment the item's own origin serves.
        Matrix4x4 bottom = Template.Attach0 is { } attach ? attach * transform : transform;
        Vector3 now = bottom.Translation;

        // On the first placement the previous tip is the current one, so no segment is cut
        // from wherever the item was before.
        Vector3 before = placed ? Tip : now;
        LastTip = before;
        Tip = now;
        placed = true;
    }

    /// <summary>
    /// Back in the attached state after a detached one; the next placement opens its
    /// segment afresh instead of cutting a line to wherever the hand was when it left.
    /// </summary>
    internal void Held()
    {
        placed = false;
        IsAttached = true;
    }

    /// <summary>
    /// The item leaves its holder: it is no longer attached, its passive effect ends and it
    /// is visible again.
    /// </summary>
    internal void Detach()
    {
        IsAttached = false;
        PassiveEffect = false;
        IsVisible = true;
    }

    /// <summary>
    /// Seconds until the item's special is ready again.
    /// </summary>
    public float SpecialCooldown { get; internal set; }

    /// <summary>
    /// True when the cooldown has run out and the template has a special.
    /// </summary>
    public bool IsSpecialReady => SpecialCooldown <= 0f && Template.Special is not null;

    /// <summary>
    /// 1 when the special is ready, lower the more cooldown is left.
    /// </summary>
    public float SpecialLight => SpecialCooldown > 0f ? MathF.Min(MathF.Pow(0.05f, SpecialCooldown), 1f) : 1f;

    internal float PassiveTimer { get; set; }

    public float Glow { get; internal set; }

    /// <summary>
    /// Current thrown state (null if the item is in hand).
    /// </summary>
    public Missile? Thrown { get; internal set; }

    internal bool PassiveEffect { get; set; }

    /// <summary>
    /// The elements imbued onto this item.
    /// </summary>
    public ElementQueue Imbued { get; internal set; } = ElementQueue.Empty;

    /// <summary>
    /// Seconds until the item can be used again.
    /// </summary>
    public float Cooldown { get; internal set; }

    /// <summary>
    /// True while elements are imbued onto the item.
    /// </summary>
    public bool IsSpellCharged => Imbued.Count > 0;

    /// <summary>
    /// Combines the imbued elements into a spell and clears them from the item.
    /// </summary>
    internal Spell RetrieveSpell()
    {
        Spell spell = Imbued.Combine();
        // Retrieving empties the charge, so the same elements are never combined twice.
        Imbued = Imbued.Cleared();
        return spell;
    }

    /// <summary>
    /// The remaining shield-collision glance timer in seconds; it counts down to -1.
    /// </summary>
    internal float ShieldGlance { get; set; }

    /// <summary>
    /// The remaining levelling-up glance timer in seconds, counted like the shield one.
    /// </summary>
    internal float LevelGlance { get; set; }

    /// <summary>
    /// Counts the special's cooldown down; returns true on the step it runs out.
    /// </summary>
    internal bool TickSpecial(float dt)
    {
        // Only the step that crosses from above zero to zero or below returns true: with 0.01 left
        // and dt 0.016 this gives true, and the next step gives false. The value keeps falling
        // below zero, which IsSpecialReady accepts.
        bool cooling = SpecialCooldown > 0f;
        SpecialCooldown -= dt;
        return cooling && SpecialCooldown <= 0f;
    }

    internal void Tick(float dt)
    {
        // Cooldown bottoms out at zero and the glance timers at -1, so none falls further however
        // long the item idles.
        Cooldown = MathF.Max(0f, Cooldown - dt);
        ShieldGlance = MathF.Max(-1f, ShieldGlance - dt);
        LevelGlance = MathF.Max(-1f, LevelGlance - dt);
    }
}
