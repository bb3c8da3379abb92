using System.Numerics;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Buffs;
using TelreLin.Gameplay.Characters.States;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Navigation;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Effects;
using TelreLin.Gameplay.Spells.Magicks;
using TelreLin.Physics;
using TelreLin.Physics.Characters;

namespace TelreLin.Gameplay.Characters;

/// <summary>
/// A living thing on the ground: the wizard, a goblin, an ogre. Characters walk, are pushed
/// around, hurt and die, so they live in the dynamic stage.
/// </summary>
public sealed class Character : Entity
{
    /// <summary>The statuses going ethereal cancels.</summary>
    private const StatusEffects EtherealCures = StatusEffects.Burning
        | StatusEffects.Wet
        | StatusEffects.Frozen
        | StatusEffects.Cold
        | StatusEffects.Poisoned
        | StatusEffects.Healing
        | StatusEffects.Greased
        | StatusEffects.Steamed;

    private float alphaTarget = 1f, alphaSpeed = 1f, alpha = 1f;

    /// <summary>Seconds the character still hides from sight; 0 while visible.</summary>
    private float invisibleTime;

    /// <summary>Seconds the character still ignores collisions.</summary>
    private float intangibleTime;

    /// <summary>Seconds between breaking free of a grip.</summary>
    public const float BreakFreeInterval = 0.5f;

    /// <summary>How overwhelmed the character is: grows while it burns or steams, and it panics
    /// once this passes its <see cref="CharacterTemplate.MaxPanic"/>.</summary>
    private float panic;

    /// <summary>The character was burning; panic clears once the fire goes out.</summary>
    private bool burnt;

    /// <summary>Time until the character may break free again.</summary>
    private float breakFreeTimer;

    /// <summary>How long a character that dies by gibs inflates before it bursts.</summary>
    public const float BloatTime = 0.333f;

    /// <summary>The burst's reach beyond the character's own radius.</summary>
    public const float BloatReach = 2.5f;

    /// <summary>Seconds the character has been inflating, 0 while it is not.</summary>
    private float bloatTimer;

    /// <summary>What the burst reads as: <c>Life</c> heals, anything else harms.</summary>
    private Elements bloatElement;

    /// <summary>Who, if anyone, gets the burst's kills.</summary>
    private Entity? bloatKiller;

    private bool undying;

    private CastType castType;

    private SpellEffect? currentSpell;

    private float spellPower;

    /// <summary>The charge has been cast already.</summary>
    private bool spent;

    /// <summary>Alternates a heavy weapon's two attack clips.</summary>
    private bool heavyReload;

    /// <summary>How long a lightning hit keeps the character zapped.</summary>
    public const float ZapTime = 0.1f;

    /// <summary>How long the character remembers the one that last hurt it.</summary>
    public const float AttackerMemory = 8f;

    /// <summary>The corpse timer below which a dead character may be removed.</summary>
    public const float CorpseRemoval = -10f;

    /// <summary>The most the character can be entangled.</summary>
    public const float MaxEntanglement = 20f;

    /// <summary>The world the character moves in.</summary>
    private readonly PhysicsWorld world;

    /// <summary>How long the character cannot be hurt.</summary>
    private float immortalTime;

    /// <summary>How long the character is dazed.</summary>
    private float stunTimer;

    /// <summary>Seconds left before a corpse may be removed.</summary>
    private float corpseTimer;

    /// <summary>How long <see cref="LastAttacker"/> is still remembered, in seconds.</summary>
    private float lastAttackerTimer;

    private readonly Random random;

    private Vector3 lastPosition;

    public const string GoreSound = "misc_hit_blood";

    public const float PickUpReach = 2.5f;

    public const int Slots = 8;

    public const int ResistanceSlot = 1;

    /// <summary>The half-angle of the front a held shield blocks, in radians.</summary>
    public const float BlockAngle = 1.0995574f;

    private bool isPlayer;

    public const int WeaponSlot = 0;

    public const int StaffSlot = 1;

    public const float MaxGripMass = 500f;

    public const int DefaultBreakFreeTolerance = 10;

    public const int LeastBreakFreeTolerance = 3;

    /// <summary>Where a puddle starts wetting a character.</summary>
    public const float WadingDepth = 0.2f;

    /// <summary>Burning damage a second a character standing in lava takes.</summary>
    public const float LavaDps = 100f;

    /// <summary>Burning a second of depth adds to a character standing in lava.</summary>
    public const float LavaBurnRate = 20f;

    /// <summary>How long a drowned character stays before it is removed.</summary>
    public const float DrownedCorpseTime = 10f;

    /// <summary>The wait after a Boost lands.</summary>
    public const float BoostCooldownTime = 0.25f;

    /// <summary>Hit points a Boost gives a bubble.</summary>
    public const float BubbleBoost = 50f;

    /// <summary>Hit points a Boost repairs a shield by.</summary>
    public const float ShieldBoost = 100f;

    public const float BoostReach = 20f;

    public const float BoostAngle = 0.7853982f;

    private float hasteTime;
    private float enchantTime;
    private bool enchanted;
    private float levitateTime;
    private float levitationFall;
    private bool discarded;

    public const float FearTime = 5f;

    private Factions? factions;
    private float fearTimer;
    private Character? fearedBy;
    private Vector3 fearPosition;
    private float charmTimer;
    private float confuseTimer;

    public const float MeleeBoostTime = 5f;

    private float meleeBoostTimer;

    private readonly Skeleton? skeleton;
    private Agent? scriptedMind;
    private bool ignoresTriggers;

    public const float IceArmourReach = 3f;

    /// <summary>Raised for whoever presents the character.</summary>
    public event Action<Character, AnimationCue>? Cue;

    public Entity? Target { get; set; }

    public int BlockSlot { get; set; } = -1;

    private readonly List<ActiveBuff> buffs = [];
    private readonly List<ActiveAura> auras = [];
    private float castTurn = 1f;

    public ElementQueue SpellQueue { get; private set; } = ElementQueue.Empty;

    public bool ChargeUnlocked { get; internal set; } = true;

    private float zapTimer = -1f;
    private float undieTimer = float.NaN;

    public StatusSet Statuses { get; private set; } = StatusSet.Empty;

    public float TimeSinceDamage { get; private set; } = float.PositiveInfinity;

    public float TimeSinceStatusDamage { get; private set; } = float.PositiveInfinity;

    public bool BloodAndGore { get; set; } = true;

    public bool RemoveAfterDeath { get; set; } = true;

    /// <summary>The first hand holding a staff, -1 for none.</summary>
    public int SpellSource { get; private set; } = -1;

    private Matrix4x4 gripBind = Matrix4x4.Identity;

    public int GripBone { get; private set; } = -1;

    public IReadOnlyList<DamageEntry> CollisionDamages { get; set; } = [];

    internal object EnchantmentLook { get; } = new();

    private readonly BonePose[] poses;
    private readonly Matrix4x4[] placed, skinned;
    private Matrix4x4 root = Matrix4x4.Identity;

    public Character(CharacterTemplate template, PhysicsWorld world, Vector3 position, int players = 1,
        Random? random = null, CharacterAnimations? animations = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        template.Validate();
        skeleton = animations?.Skeleton;
        // Every equipped bone is checked before anything else is built.
        if (skeleton is not null && template.Equipment?.FirstOrDefault(e => skeleton.IndexOf(e.Bone) < 0) is {} missing)
            throw new ArgumentException($"{template.Id} has no bone {missing.Bone} to hold an item", nameof(template));
        (poses, placed, skinned) = skeleton is null
            ? ([], [], [])
            : (new BonePose[skeleton.Bones.Count], new Matrix4x4[skeleton.Bones.Count],
                new Matrix4x4[skeleton.Bones.Count]);
        this.world = world ?? throw new ArgumentNullException(nameof(world));
        Template = template;
        Body = new CharacterBody(world, position,
            new CharacterShape(template.Radius, template.Length, template.Mass, template.Speed, template.Flies));
        Body.Body.Tag = this;
        // The resistances depend on the player count.
        Defences = new Defences(template.ResistancesFor(players), null, null);
        (HitPoints, MaxHitPoints, undying) = (template.MaxHitPoints, template.MaxHitPoints, template.Undying);
        IsEthereal = template.IsEthereal;
        this.random = random ?? Random.Shared;
        // A corpse lingers 20 to 40 s, plus the 10 s down to CorpseRemoval, so 30 to 50 s in all
        // before it may be removed.
        corpseTimer = 20f + 20f * (float)this.random.NextDouble();
        EquipFrom(template);
        Mind = AiManager.For(this);
        foreach (var aura in template.Auras ?? []) AddAura(aura);
        if (animations is not null)
        {
            Animator = new CharacterAnimator(this, animations, EquippedClasses());
            State = CharacterStates.Idle;
            State.Enter(this);
        }
        // Root, pose and items in this order, so the items start on their bones.
        root = RootMatrix();
        UpdatePose();
        PlaceItems();
    }

    /// <summary>The template this character was spawned from.</summary>
    public CharacterTemplate Template { get; }

    /// <summary>The body in the physics world.</summary>
    public CharacterBody Body { get; }

    /// <summary>The character's life.</summary>
    public float HitPoints { get; private set; }

    /// <summary>The most <see cref="HitPoints"/> may reach.</summary>
    public float MaxHitPoints { get; private set; }

    /// <summary>How the character is hit by each element.</summary>
    public Defences Defences { get; private set; }

    /// <summary>The shield over the character, or <c>null</c>.</summary>
    public ISelfShield? SelfShield { get; set; }

    /// <summary>How many times an attack has got through.</summary>
    public int BlowsTaken { get; private set; }

    public override Vector3 Position =>
        Body.Body.IsRemoved ? lastPosition : Body.Body.Position;
    public override float Radius => Template.Radius;
    public override Vector3 Velocity =>
        Body.Body.IsRemoved ? Vector3.Zero : Body.Body.Velocity;

    /// <summary>The world <see cref="Body"/> moves in.</summary>
    internal PhysicsWorld World => world;

    /// <summary>A ray against the body's capsule.</summary>
    public override bool SegmentIntersect(Segment segment, float radius, out Vector3 hit)
    {
        // Written as !(radius >= 0) so that NaN is refused along with negatives.
        if (!(radius >= 0f) || !float.IsFinite(radius))
            throw new ArgumentOutOfRangeException(nameof(radius), radius, "must not be negative");
        hit = default;
        if (IsEthereal)
            return false;
        var axis = Axis;
        // The extra radius inflates the capsule, so a thick ray is tested as a thin one.
        var reach = radius + Body.Shape.Radius;
        if (Segment.DistanceSquared(axis, segment, out var onAxis, out var onRay) > reach * reach)
            return false;
        var grazing = segment.At(onRay) - axis.At(onAxis);
        // The hit is the axis point nearest the ray, moved one radius towards the ray, so it sits
        // on the capsule's surface. With radius 0.5 and the ray passing 0.3 to the side, the hit
        // lies 0.5 out along that offset. A ray through the axis itself leaves the hit on the
        // axis.
        hit = axis.At(onAxis) + (grazing.LengthSquared() > 1e-12f
            ? Vector3.Normalize(grazing) * Body.Shape.Radius
            : Vector3.Zero);
        return true;
    }

    /// <summary>The capsule: the segment through the cylinder's centre, with one radius around it.</summary>
    private Segment Axis => new(
        Position - new Vector3(0f, Body.Shape.Length / 2, 0f),
        new Vector3(0f, Body.Shape.Length, 0f));

    /// <summary>The capsule's outward normal at a ray's entry point.</summary>
    internal Vector3 EntryNormal(Segment segment, Vector3 fallback)
    {
        // A ray that never enters falls back to the direction from the centre to the given point.
        // In neither case is the result normalised.
        if (CapsuleEntry(segment) is not {} fraction)
            return fallback - Position;
        var hit = segment.At(fraction);
        Segment.DistanceSquared(Axis, new Segment(hit, Vector3.Zero), out var onAxis, out _);
        return hit - Axis.At(onAxis);
    }

    public override float? Entry(Segment segment) =>
        IsEthereal ? null : CapsuleEntry(segment);

    /// <summary>Where the ray first overlaps this capsule, 0 if it began inside, by
    /// bisection; <c>null</c> if it never does.</summary>
    private float? CapsuleEntry(Segment segment)
    {
        float Distance(Vector3 point) =>
            MathF.Sqrt(Segment.DistanceSquared(Axis, new Segment(point, Vector3.Zero), out _, out _));
        var radius = Body.Shape.Radius;
        // The closest pass brackets the first crossing.
        Segment.DistanceSquared(Axis, segment, out _, out var at);
        // If even the closest pass lies wider than the radius, the ray misses.
        if (Distance(segment.At(at)) > radius)
            return null;
        // From here near always lies outside the capsule and far on or inside it. Thirty-two
        // halvings shrink the gap to 2^-32 of the closest pass. Far is returned, so the answer
        // never lands outside.
        var far = at;
        var near = 0f;
        // A ray that starts inside reports 0: far becomes 0 and the loop never runs.
        if (Distance(segment.At(0f)) <= radius)
            far = 0f;
        for (var step = 0; step < 32 && far > 0f; step++)
        {
            var middle = (near + far) / 2;
            (near, far) = Distance(segment.At(middle)) > radius ? (middle, far) : (near, middle);
        }
        return far;
    }

    public override bool IsDead => Dead;

    /// <summary>The character's mind, or null if it has none.</summary>
    public Agent? Mind { get; private set; }

    /// <summary>
    /// A charging player counts as 10; everyone else counts by the elements queued.
    /// </summary>
    public override float Danger => IsPlayer && State == CharacterStates.Charge
        ? DefaultBreakFreeTolerance
        : SpellQueue.Count;

    private bool Dead { get; set; }

    /// <summary>
    /// A discarded character goes at once. Otherwise it goes only once the corpse timer passes
    /// CorpseRemoval and removal after death is on.
    /// </summary>
    public override bool IsRemovable => (Dead && corpseTimer < CorpseRemoval && RemoveAfterDeath) || (Dead && discarded);

    public override bool IsDamageable => true;

    /// <summary>Whether the character died by overkill. Set once.</summary>
    public bool IsOverkilled { get; private set; }

    /// <summary>Whether the character cannot be hurt at all.</summary>
    public bool IsImmortal => immortalTime > 0f;

    /// <summary>Whether projectiles pass straight through the character.</summary>
    public bool IsEthereal { get; set; }

    /// <summary>Whether the character is ethereal or ignoring collisions.</summary>
    public bool IsIntangible => IsEthereal || intangibleTime > 0f;

    /// <summary>Whether the character is dazed.</summary>
    public bool IsStunned => stunTimer > 0f && !Dead;

    /// <summary>Whether a lightning hit recently struck the character.</summary>
    public bool IsZapped => zapTimer >= 0f;

    /// <summary>Whether the character is knocked down until <see cref="StandUp"/>.</summary>
    public bool IsKnockedDown { get; private set; }

    public bool IsHit { get; set; }

    public bool CastInterrupted { get; set; }

    /// <summary>How entangled the character is.</summary>
    public float Entanglement { get; private set; }

    /// <summary>
    /// Only amounts above float.Epsilon hold the character, so tiny leftovers do not.
    /// </summary>
    public bool IsEntangled => Entanglement > float.Epsilon;

    public bool CanBeKnockedDown => Template.CanBeKnockedDown;

    /// <summary>Who hurt the character last; forgotten once the attacker leaves the arena or
    /// after <see cref="AttackerMemory"/> seconds without statuses.</summary>
    public Entity? LastAttacker { get; private set; }

    /// <summary>Keeps the character from taking damage for at least <paramref name="seconds"/>.</summary>
    public void MakeImmortal(float seconds) => immortalTime = MathF.Max(immortalTime, Finite(seconds, nameof(seconds)));

    /// <summary>Knocks the character down unconditionally.</summary>
    public void KnockDown()
    {
        // The grip damage tally resets even when the character cannot be knocked down.
        GripDamageAccumulation = 0f;
        if (!CanBeKnockedDown || Dead)
            return;
        IsKnockedDown = true;
        // Horizontal speed stops, and the fall keeps its vertical speed.
        Body.Body.Velocity = new Vector3(0f, Body.Body.Velocity.Y, 0f);
    }

    /// <summary>Knocks the character down when a hit this hard gets past its tolerance.</summary>
    public void KnockDown(float magnitude)
    {
        if (Finite(magnitude, nameof(magnitude)) >= Template.KnockdownTolerance)
            KnockDown();
    }

    /// <summary>Gets back up after being knocked down.</summary>
    public void StandUp() => IsKnockedDown = false;

    /// <summary>Entangles the character more, unless it is immortal or burning.</summary>
    public void Entangle(float magnitude)
    {
        Finite(magnitude, nameof(magnitude));
        if (IsImmortal || Statuses.Has(StatusEffects.Burning))
            return;
        // Negative magnitudes add nothing, and the total stops at MaxEntanglement.
        Entanglement = MathF.Min(Entanglement + MathF.Max(0, magnitude), MaxEntanglement);
    }

    /// <summary>Subtract <paramref name="magnitude"/> from <see cref="Entanglement"/> (never below zero).</summary>
    /// <remarks>Fire removes any entanglement.</remarks>
    public void DecreaseEntanglement(float magnitude, Elements element)
    {
        Finite(magnitude, nameof(magnitude));

        if (Entanglement <= 0f)
            return;

        float remaining = Entanglement - magnitude;
        // Fire clears everything; otherwise the entanglement stops at zero.
        Entanglement = element.HasFlag(Elements.Fire) || remaining < 0f ? 0 : remaining;
    }

    /// <summary>Frees the character entirely.</summary>
    public void ReleaseEntanglement() => Entanglement = 0;

    /// <summary>Writes the step's conditions for the body before the physics step.</summary>
    public void PrepareStep()
    {
        var frozen = Statuses.Has(StatusEffects.Frozen);
        // A flyer's ground height comes from the nearest navigation mesh point, or stays as it
        // was.
        Body.Conditions = Body.Conditions with
        {
            IsAlive = !Dead,
            IsPlayer = IsPlayer,
            IsEntangled = IsEntangled,
            IsKnockedDown = IsKnockedDown,
            CanBeKnockedDown = CanBeKnockedDown,
            IsIntangible = IsIntangible,
            IsLevitating = IsLevitating,
            // A frozen character cannot turn himself.
            TurnSpeed = frozen ? 0f : Template.TurnSpeed * castTurn,
            FlyGround = Body.Shape.Flies
                && Manager?.NavMesh?.Nearest(Position, NavMovement.Default) is {} near
                    ? near.Item1.Y
                    : Body.Conditions.FlyGround
        };
    }

    public override void Update(float dt)
    {
        if (!(dt > 0f) || !float.IsFinite(dt))
            throw new ArgumentOutOfRangeException(nameof(dt), dt, "the time step must be positive");
        (TimeSinceDamage, TimeSinceStatusDamage) = (TimeSinceDamage + dt, TimeSinceStatusDamage + dt);
        // Auras run before buffs, so a buff an aura gives acts in the same step.
        RunAuras(dt);
        RunBuffs(dt);
        // This comes after RunBuffs, which recomputes MaxHitPoints from the template and the
        // buffs. When a health buff expires, the current hit points are cut here.
        HitPoints = MathF.Min(HitPoints, MaxHitPoints);
        root = RootMatrix();
        immortalTime -= dt;
        CountDownActionTimers(dt);
        // The slot is cleared every step before the state runs. A shield therefore blocks only
        // while the state sets the slot again each step.
        BlockSlot = -1;
        Animate(dt);
        UpdateLooks(dt);
        // Speed is rebuilt from 1 every step. Haste and enchantment multiply it, a zap then
        // replaces it, and passives and status caps adjust it. Freezing zeroes it last, so
        // freezing always wins.
        Body.SpeedMultiplier = 1f;
        SelfShield?.Update(this, dt);
        // Retried every step, because the mass cannot change while the world is stepping.
        SyncShieldMass();
        UpdateMagicks(dt);
        UpdateMind(dt);
        RunScriptedEvents(dt);
        CountDownMeleeBoost(dt);
        if (State is not null)
            ChangeState(State.Update(this, dt));
        UpdateGrip();
        UpdateCasting(dt);
        if (zapTimer >= 0f)
        {
            if (float.IsFinite(Template.ZapModifier))
            {
                // This replaces the speed rather than scaling it, so a zap overrides the haste and
                // enchantment factors set earlier in this step.
                Body.SpeedMultiplier = Template.ZapModifier;
                AnimationSpeed *= Template.ZapModifier;
            }
            zapTimer -= dt;
        }
        stunTimer = MathF.Max(0f, stunTimer - dt);
        if (Dead)
            Afterlife(dt);
        else
            Body.SpeedMultiplier = Items.Passives.Speed(this, Body.SpeedMultiplier);
        HitPoints = DamageRules.Regenerate(HitPoints, MaxHitPoints, Template.Regeneration, dt, Statuses);
        TickStatuses(dt);
        ScaleAnimation();
        if (Statuses.Has(StatusEffects.Frozen))
        {
            Body.SpeedMultiplier = 0f;
            Body.Movement = Vector3.Zero;
            AnimationSpeed = 0f;
        }
        // An attacker or target now in another arena, or in none, is forgotten at once.
        if (LastAttacker is not null && !ReferenceEquals(LastAttacker.Manager, Manager))
            LastAttacker = null;
        if (Target is not null && !ReferenceEquals(Target.Manager, Manager))
            Target = null;
        // The memory only counts down while no status is active. A lingering burn or poison keeps
        // the credit with the one who caused it.
        if (LastAttacker is not null && Statuses.Active is 0)
        {
            lastAttackerTimer -= dt;
            LastAttacker = lastAttackerTimer < 0f ? null : LastAttacker;
        }
        UpdateBloat(dt);
        // A bloating character already sits at 0 hit points; it stays alive until Burst ends it.
        if (HitPoints <= 0f && !Dead && !IsBloating)
            DieUnlessDying();
        foreach (var slot in equipment)
        {
            var held = slot.Item;
            if (held is { IsAttached: true })
                held.Tick(dt);
        }
        // Items go on the bones after every state, grip and death change above, using this step's
        // skinning matrices.
        PlaceItems();
        if (!Dead)
        {
            RunItemAuras(dt);
            RunPassives(dt);
            FireGuns(dt);
        }
    }

    /// <summary>Runs the statuses: ends the spent ones and hurts the body for the rest.</summary>
    private void TickStatuses(float dt)
    {
        // A corpse carries no statuses.
        if (Dead)
        {
            Statuses = Statuses.Cleared();
            return;
        }
        var tick = Statuses.Update(dt, HitPoints, MaxHitPoints);
        Statuses = tick.Set;
        foreach (var wound in tick.Damage)
            DamageOverTime(wound.Amount, wound.Element);
        UpdatePanic(dt);
        if (Statuses.SpeedCap(false) is {} cap)
            Body.SpeedMultiplier = MathF.Min(Body.SpeedMultiplier, cap);
    }

    protected internal override void OnAdded()
    {
        // A removed body cannot return to the world.
        if (Body.Body.IsRemoved)
            throw new InvalidOperationException("a removed character cannot be added again; spawn a new one");
    }

    protected internal override void OnRemoved()
    {
        StopSpell();
        ReleaseAttachedCharacter();
        ReleaseFromGripper();
        // There is nothing to remove from a disposed world or for an already removed body.
        if (world.IsDisposed || Body.Body.IsRemoved)
            return;
        // Position reads the body only while it is in the world, so the last position is kept for
        // afterwards.
        lastPosition = Body.Body.Position;
        world.Remove(Body.Body);
    }

    private static float Finite(float value, string name)
    {
        if (!float.IsFinite(value))
            throw new ArgumentOutOfRangeException(name, value, "must be finite");
        return value;
    }

    public override DamageResult Damage(DamageEntry damage, Entity attacker, Vector3 attackPosition)
    {
        // Boosts are applied first, so the finiteness checks see the boosted values.
        damage = Boosted(damage, attacker);
        Finite(damage.Amount, nameof(damage));
        Finite(damage.Magnitude, nameof(damage));
        if (!float.IsFinite(attackPosition.X) || !float.IsFinite(attackPosition.Y) || !float.IsFinite(attackPosition.Z))
            throw new ArgumentOutOfRangeException(nameof(attackPosition), attackPosition, "must be finite");
        // The grudge is recorded even when the hit itself does nothing because the character is
        // dead or immortal.
        if (attacker is Character striking && Mind is {} mind && !IsPlayer)
            mind.Grudge(striking, damage.Amount * damage.Magnitude);
        if (Dead || IsImmortal)
            return DamageResult.None;
        RemoveInvisibility();
        // An entangling hit deals nothing else. A burning character cannot be entangled, so for it
        // the hit falls through to normal damage.
        if (damage.Attack.HasFlag(AttackProperties.Entanglement) && !Statuses.Has(StatusEffects.Burning))
        {
            // A character never entangles itself.
            if (ReferenceEquals(attacker, this))
                return DamageResult.None;
            Entangle(damage.Magnitude);
            return DamageResult.Hit;
        }
        // A damaging hit, or a status hit carrying fire, loosens the entanglement; fire clears it
        // entirely.
        if (IsEntangled && (damage.Attack.HasFlag(AttackProperties.Damage) || (damage.Attack.HasFlag(AttackProperties.Status) && damage.Element.HasFlag(Elements.Fire))))
            DecreaseEntanglement(damage.Magnitude, damage.Element);

        var result = DamageResult.None;

        var self = SelfShield;
        if (self is { IsActive: true })
            result |= self.Absorb(this, ref damage, attacker, attackPosition);

        // Pushes and the block work on the damage as the self shield left it.
        result |= Pushes(damage, attackPosition);
        bool blocked = Block(ref damage, attackPosition);
        bool frozen = Statuses.Has(StatusEffects.Frozen);
        // A blocked hit keeps only its status part, so wetting or burning still gets past a held
        // shield.
        var outcome = DamageRules.Hit(blocked ? damage with { Attack = damage.Attack & AttackProperties.Status } : damage, AsDamageTarget);
        result |= outcome.Result | (blocked ? DamageResult.Blocked : 0);
        (Statuses, CastInterrupted) = (
            outcome.Statuses,
            CastInterrupted || outcome.InterruptsCast);
        // A blocked or missed hit changes no hit points and triggers nothing further.
        if (blocked || !outcome.Landed)
            return result;
        HitPoints = outcome.HitPoints;
        NoteGripDamage(attacker, outcome.Dealt);
        if (outcome.Result.HasFlag(DamageResult.Damaged))
        {
            TimeSinceDamage = 0f;
            BlowsTaken++;
        }
        Consequences(damage, outcome, attacker);
        Bleed(damage, outcome, frozen);
        if (outcome.Result.HasFlag(DamageResult.Killed))
        {
            // An overkill needs an element beyond Arcane; a pure Arcane kill is a plain death.
            if (outcome.Result.HasFlag(DamageResult.OverKilled) && (damage.Element & ~Elements.Arcane) != 0)
                OverKill();
            DieUnlessDying();
        }
        if (result.HasFlag(DamageResult.Damaged))
            RaiseScriptTrigger(OnDamageTrigger);
        return result;
    }

    /// <summary>The character's state packed into what the shared damage rules read.</summary>
    private DamageTarget AsDamageTarget => new(HitPoints, MaxHitPoints, Statuses, Defences,
        Template.HitTolerance, Template.BleedRate, !IsEthereal, false, BloodAndGore);

    /// <summary>The hit's push: a knockback hurls and knocks down, a push leans, a knockdown
    /// topples a character whose tolerance it passes.</summary>
    private DamageResult Pushes(DamageEntry damage, Vector3 attackPosition)
    {
        // A knockback needs all of its bits set. A knockback that cannot push does nothing else,
        // not even the knockdown check.
        if ((damage.Attack & AttackProperties.Knockback) is AttackProperties.Knockback)
        {
            if (!Push(attackPosition, 0.6980619f, damage))
                return DamageResult.None;
            if (CanBeKnockedDown)
                IsKnockedDown = true;
            return DamageResult.KnockedBack;
        }
        var result = DamageResult.None;
        // A push leans the character at ten degrees. A knockdown is tested separately against the
        // tolerance.
        if (damage.Attack.HasFlag(AttackProperties.Pushed) && Push(attackPosition, 10f * MathF.PI / 180f, damage))
            result |= DamageResult.Pushed;
        if (damage.Attack.HasFlag(AttackProperties.Knockdown))
            KnockDown(damage.Magnitude);
        return result;
    }

    /// <summary>Pushes the body away from the attack, unless it is immortal, ethereal, behind a
    /// solid shield, entangled or dead.</summary>
    private bool Push(Vector3 attackPosition, float elevation, DamageEntry damage)
    {
        if (IsImmortal || IsEthereal || SelfShield is { IsActive: true, IsSolid: true } || IsEntangled || Dead)
            return false;
        var push = DamageRules.PushVelocity(attackPosition, Position, elevation,
            damage.Amount, damage.Magnitude, Body.Body.Mass, MathF.Abs(world.Settings.Gravity.Y));
        // A push too small to matter counts as no push.
        if (push.LengthSquared() <= 1e-6f)
            return false;
        Body.PushVelocity(push);
        return true;
    }

    /// <summary>A held shield blocks the hit if it holds, else takes its value off the damage.</summary>
    private bool Block(ref DamageEntry damage, Vector3 attackPosition)
    {
        // Only Earth or Lightning damage coming from within BlockAngle of the facing is blocked,
        // and only while a block slot is set.
        if (BlockSlot < 0 || !damage.Attack.HasFlag(AttackProperties.Damage)
            || (damage.Element & (Elements.Earth | Elements.Lightning)) == 0 || !FacesForBlock(attackPosition))
            return false;
        var value = BlockValue;
        // The shield stops the hit if its value covers amount times magnitude; otherwise the value
        // comes off the amount alone. With value 50, amount 40 at magnitude 1 is blocked, and
        // amount 80 at magnitude 1 goes through as 30.
        if (value >= damage.Amount * damage.Magnitude)
            return true;
        damage = damage with { Amount = MathF.Max(0f, damage.Amount - value) };
        return false;
    }

    /// <summary>The blood sound on a physical hit that dealt damage.</summary>
    private void Bleed(DamageEntry damage, DamageOutcome outcome, bool frozen)
    {
        // The share of the magnitude that got through sets the sound's volume; a zero magnitude
        // means silence.
        var share = damage.Magnitude > 0f ? outcome.Dealt / damage.Magnitude : 0f;
        if (BloodAndGore
            && Template.Bleeds && !frozen
            && damage.Attack.HasFlag(AttackProperties.Damage)
            && (damage.Element & (Elements.Earth | Elements.Arcane | Elements.Ice)) != 0
            && share > 0f)
            RaiseCue(new SoundCue(GoreSound, AudibleRegion.Audible, Position, Body.Facing, share));
    }

    /// <summary>What the outcome costs the character: the daze, the zap for a lightning hit, the
    /// bookkeeping for who dealt it.</summary>
    private void Consequences(DamageEntry damage, DamageOutcome outcome, Entity? attacker)
    {
        if (outcome.Stunned)
            stunTimer = Template.StunTime;
        // The zap only restarts once the previous one has run down, so a stream of lightning does
        // not keep extending it.
        if (damage.Attack.HasFlag(AttackProperties.Damage) && (damage.Element & Elements.Lightning) != 0
            && zapTimer <= 0f)
            zapTimer = ZapTime;
        IsHit |= outcome.Result.HasFlag(DamageResult.Hit);
        if (attacker is not null)
            (LastAttacker, lastAttackerTimer) = (attacker, AttackerMemory);
    }

    /// <summary>Damage a status does to the body.</summary>
    private void DamageOverTime(float amount, Elements element)
    {
        if (IsImmortal || Dead)
            return;
        RemoveInvisibility();
        if (SelfShield is { IsActive: true } self)
            amount = self.AbsorbOverTime(amount, element);
        // The shield takes its part first, then the statuses amplify what is left.
        var hurt = Statuses.Amplify(new StatusDamage(amount, element)).Amount;
        HitPoints -= hurt;
        // Negative amounts heal, and they leave the status-damage clock alone.
        if (hurt > 0f)
            TimeSinceStatusDamage = 0f;
    }

    /// <summary>Turn the raw physics outcome into gameplay consequences.</summary>
    public void ApplyPhysics(CharacterReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // A hard impact hurts as Earth, knocks down when the impact table says so, and is credited
        // to the last attacker.
        if (report.ImpactSpeed is {} speedDrop
            && ImpactDamage.For(speedDrop) is {} hurt)
            Damage(new DamageEntry(
                hurt.Item2
                    ? AttackProperties.Damage | AttackProperties.Knockdown
                    : AttackProperties.Damage,
                Elements.Earth, hurt.Item1, 1f), LastAttacker, Position);
        foreach (var body in report.KnockedDown)
            (body.Body.Tag as Character)?.KnockDown();
        if (report.KnockedDownSelf)
            KnockDown();
        // Queued collision damage is dealt only on an impact or while the body is in water.
        if (CollisionDamages.Count > 0 && (report.ImpactSpeed is not null || Body.IsInWater))
        {
            // Taken up front: damage dealt in the loop may queue new ones.
            var pending = CollisionDamages;
            CollisionDamages = [];
            foreach (var item in pending)
                Damage(item, LastAttacker, Position);
        }
    }

    /// <summary>Kill the character outright.</summary>
    public void Kill()
    {
        RemoveInvisibility();
        // Hit points already below zero stay as they are.
        HitPoints = MathF.Min(HitPoints, 0f);
        DieUnlessDying();
    }

    /// <summary>Kills the character by overkill: its hit points drop far below zero, its corpse
    /// goes quickly, and it can no longer rise again.</summary>
    public void OverKill()
    {
        RemoveInvisibility();
        // Done once. The hit points fall 1000 below minus the maximum, and the corpse timer starts
        // past CorpseRemoval, so the corpse may be removed straight away.
        if (!IsOverkilled)
        {
            (IsOverkilled, HitPoints, corpseTimer) = (true, -MaxHitPoints - 1000f, -100f);
        }
        DieUnlessDying();
    }

    /// <summary>Dies at once without a state machine; with one, the state handles death.</summary>
    private void DieUnlessDying()
    {
        if (State is null)
            Die();
    }

    internal void Die()
    {
        if (Dead)
            return;
        // NaN marks a death with no rising. An undying character rises unless it was overkilled or
        // drowned, after UndieTime, or after 0.5 s when UndieTime is about zero.
        undieTimer = undying && !IsOverkilled && !IsDrowning
            ? Template.UndieTime < float.Epsilon ? 0.5f : Template.UndieTime : float.NaN;
        // The trigger fires while the character still counts as alive.
        RaiseScriptTrigger(OnDeathTrigger);
        Dead = true;
        IsKnockedDown = false;
        ReleaseEntanglement();
        RemoveSelfShield();
    }

    private void Afterlife(float dt)
    {
        // A player's avatar counts its time dead, so revive raises the longest-dead one first.
        Player?.AgeDeath(dt);
        // While the character waits to rise, the corpse timer stands still.
        if (!float.IsNaN(undieTimer) && !IsOverkilled)
        {
            undieTimer -= dt;
            if (undieTimer <= 0f)
            {
                // Rising restores the template's hit points by clearing Dead directly, with no
                // state change.
                var restored = Template.UndieHitPoints;
                Dead = false;
                HitPoints = restored;
                return;
            }
        }
        else
            corpseTimer -= dt;
    }

    /// <summary>Removes the item from the slot and puts it in the world where the character
    /// stands; <paramref name="velocity"/> carries the throw. A pickable item is dropped as a
    /// copy and without the throw; anything else drops itself. Null without bounds.</summary>
    public WorldItem? Release(int slot, Vector3 velocity = default)
    {
        if (!float.IsFinite(velocity.X) || !float.IsFinite(velocity.Y) || !float.IsFinite(velocity.Z))
            throw new ArgumentOutOfRangeException(nameof(velocity), velocity, "must be finite");
        if (ItemIn(slot) is not {IsAttached: true, Template.Bounds: not null} held || !CanDrop())
            return null;
        var pickable = held.Template.Pickable;
        // A pickable item is left as a fresh copy that keeps only the special cooldown, and the
        // held instance is detached.
        var lying = pickable ? new Item(held.Template) {SpecialCooldown = held.SpecialCooldown} : held;
        var item = Drop(held, lying, pickable ? Vector3.Zero : velocity);
        EquipmentChanged();
        return item;
    }

    /// <summary>Drops the held gear where the character stands.</summary>
    internal void ReleaseAll()
    { for (var slot = 0; slot < Slots; slot++) Release(slot); }

    /// <summary>The nearest pickable item on the ground in reach, optionally only ahead.</summary>
    public WorldItem? FindPickUp(bool ahead)
    {
        if (Manager is not {} manager)
            return null;
        foreach (var entity in manager.Query(Position, PickUpReach, false, false))
        {
            if (entity is not WorldItem { IsPickable: true, IsDead: false } lying)
                continue;
            var toward = lying.Position - Position;
            toward.Y = 0f;
            var gap = toward.Length();
            // Within the character's own radius an item counts on any side. Otherwise, when ahead
            // is asked for, it must lie in front of the facing. The first item the query yields
            // that passes is returned.
            if (gap <= Radius || !ahead || gap > 0f && Vector3.Dot(Body.Facing, toward / gap) > 0f)
                return lying;
        }
        return null;
    }

    /// <summary>Takes a lying weapon or staff: whatever the hand carried is put down first.
    /// False when the lying item is not takeable or not in this arena, or the hand is bound.</summary>
    public bool PickUp(WorldItem lying)
    {
        ArgumentNullException.ThrowIfNull(lying);
        // Staffs go in the staff hand, everything else in the weapon hand.
        var slot = lying.Item.WeaponClass is WeaponClass.Staff ? StaffSlot : WeaponSlot;
        var equipmentSlot = equipment[slot];
        if (!lying.IsPickable || lying.IsDead || !ReferenceEquals(lying.Manager, Manager)
            || (equipmentSlot.Item?.Template.Bound ?? false) || equipmentSlot.BoneName is null)
            return false;
        // The old item is put down only when dropping is allowed; otherwise Equip simply takes its
        // place.
        if (equipmentSlot.Item is {IsAttached: true, Template.Bounds: not null} held && CanDrop())
            Drop(held, held, Vector3.Zero);
        lying.Take();
        RaiseScriptTrigger(lying.OnPickupTrigger);
        Equip(slot, lying.Item, equipmentSlot.BoneName, equipmentSlot.Rotation);
        PlayAttack(slot == StaffSlot ? "pickup_staff" : "pickup_weapon", false);
        return true;
    }

    /// <summary>
    /// Dropping adds a world body. That is refused while the physics step runs or when the arena
    /// holds 512 entities or more.
    /// </summary>
    private bool CanDrop() =>
        Manager is {} arena && !world.IsDisposed && !world.IsStepping && arena.Entities.Count < EntityManager.Capacity;

    private WorldItem Drop(Item held, Item lying, Vector3 velocity)
    {
        var item = new WorldItem(world, lying, held.Transform, velocity, Position);
        // If the arena refuses the item, its body leaves the world again before the error goes on.
        try { Manager!.Add(item); }
        catch { world.Remove(item.Body); throw; }
        Items.Guns.Stop(this, held);
        held.Detach();
        RaiseCue(new ItemEffectEndCue(held));
        RaiseCue(new ItemEffectEndCue(held.PassiveSource));
        return item;
    }

    /// <summary>The character's hands; an empty slot holds no item.</summary>
    public IReadOnlyList<EquipmentSlot> Equipment => equipment;
    private readonly EquipmentSlot[] equipment = [.. Enumerable.Repeat(EquipmentSlot.Empty, Slots)];

    /// <summary>Whether the character is a player.</summary>
    public bool IsPlayer { get => isPlayer; set { isPlayer = value; EquipmentChanged(); } }

    /// <summary>Defence from equipment.</summary>
    public int BlockValue =>
        equipment.Sum(s => s.Item?.Template.BlockValue ?? 0);

    /// <summary>The item in a hand, attached or not.</summary>
    public Item? ItemIn(int slot) => equipment[CheckSlot(slot)].Item;

    /// <summary>The item in a hand, but only while it is attached.</summary>
    public Item? HeldItem(int slot) { var held = ItemIn(slot); return held is {IsAttached: true} ? held : null; }

    /// <summary>Puts an item in a hand on the given bone and grip offset. The skeleton must have the bone.</summary>
    public void Equip(int slot, Item item, string bone, Vector3 rotation = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(bone);
        EquipmentTemplate.CheckRotation(rotation);
        // The bone is resolved before anything changes, so a missing bone leaves the slot as it
        // was.
        var (index, attach) = AttachPoint(bone, rotation);
        if (equipment[CheckSlot(slot)].Item is {} leaving && !ReferenceEquals(leaving, item))
            Items.Guns.Stop(this, leaving);
        equipment[slot] = new EquipmentSlot(bone, rotation, item, index, attach);
        item.Held();
        EquipmentChanged();
        // The item is placed at once, so it does not sit at a stale transform until the next
        // update.
        item.Place(index >= 0 ? attach * skinned[index] : root);
    }

    /// <summary>Takes the item out of a hand; null if the hand was empty.</summary>
    public Item? Unequip(int slot)
    {
        var leaving = equipment[CheckSlot(slot)].Item;
        if (leaving is not null) Items.Guns.Stop(this, leaving);
        equipment[slot] = EquipmentSlot.Empty;
        EquipmentChanged();
        return leaving;
    }

    /// <summary>Puts an <c>unarmed</c> item in the weapon and staff hands, each on the template's
    /// bone and grip offset for that slot, or the slot's own.</summary>
    public void Disarm(ItemTemplate unarmed)
    {
        ArgumentNullException.ThrowIfNull(unarmed);
        foreach (var slot in new[] { WeaponSlot, StaffSlot })
        {
            // The template's last socket for the slot wins. Without one, the slot's current bone
            // and offset are reused, and a slot with neither is skipped.
            var socket = Template.Equipment?.LastOrDefault(e => e.Slot == slot);
            if ((socket is not null ? socket.Bone : equipment[slot].BoneName) is {} bone)
                Equip(slot, new Item(unarmed), bone, socket?.Rotation ?? equipment[slot].Rotation);
        }
    }

    /// <summary>Puts back whatever equipment the template names on each hand, undoing <see cref="Disarm"/>.</summary>
    public void Rearm()
    {
        // Fresh items are made each time, and a slot the template does not name keeps its item.
        foreach (var slot in new[] { WeaponSlot, StaffSlot })
            if (Template.Equipment?.LastOrDefault(e => e.Slot == slot) is {} spare)
                Equip(slot, new Item(spare.Item), spare.Bone, spare.Rotation);
    }

    /// <summary>Runs the gun behaviour of the held items.</summary>
    private void FireGuns(float dt)
    {
        foreach (var slot in equipment)
        {
            var held = slot.Item;
            if (held is { IsAttached: true })
                Items.Guns.Update(this, held, dt);
        }
    }

    /// <summary>True while a held item gives the character the ability.</summary>
    public bool HasPassiveAbility(PassiveAbility ability) => ability != PassiveAbility.None
        && equipment.Any(s => s.Item is { IsAttached: true } held && held.Template.PassiveAbility == ability);

    /// <summary>Whether an attack from <paramref name="attackPosition"/> comes from within the
    /// front a shield blocks.</summary>
    internal bool FacesForBlock(Vector3 attackPosition)
    {
        var toAttacker = attackPosition - Position;
        toAttacker.Y = 0f;
        var facing = Body.Facing;
        facing.Y = 0f;
        // An attacker on the same spot, or a facing with no horizontal part, never counts as in
        // front.
        if (toAttacker.LengthSquared() < float.Epsilon || facing.LengthSquared() < float.Epsilon)
            return false;
        var angle = MathF.Acos(Math.Clamp(Vector3.Dot(
            Vector3.Normalize(toAttacker), Vector3.Normalize(facing)), -1f, 1f));
        return angle <= BlockAngle;
    }

    /// <summary>The template's equipment onto the hands.</summary>
    private void EquipFrom(CharacterTemplate template)
    {
        foreach (var socket in template.Equipment ?? [])
        {
            var (index, attach) = AttachPoint(socket.Bone, socket.Rotation);
            equipment[CheckSlot(socket.Slot)] = new EquipmentSlot(socket.Bone, socket.Rotation, new Item(socket.Item), index,
                attach);
        }
        EquipmentChanged();
    }

    /// <summary>Keeps what the equipment decides up to date: the hand a spell starts from, the
    /// animation classes, and the staff resistances of a player.</summary>
    private void EquipmentChanged()
    {
        // This is the first slot holding a staff, or -1 when none does.
        SpellSource = Array.FindIndex(equipment, s => s.Item?.WeaponClass is WeaponClass.Staff);
        if (Animator is not null)
            Animator.EquippedClasses = EquippedClasses();
        // Only players take their staff's resistances into their defences.
        Defences = Defences with { Staff = isPlayer ? equipment[StaffSlot].Item?.Template.Resistances : null };
    }

    /// <summary>The weapon classes of the held items other than staffs, in hand order.</summary>
    private int[] EquippedClasses() => equipment
        .Select(s => s.Item).OfType<Item>()
        .Where(i => i.WeaponClass != WeaponClass.Staff)
        .Select(i => (int)i.WeaponClass)
        .ToArray();

    private static int CheckSlot(int slot)
    {
        if (slot < 0 || slot >= Slots)
            throw new ArgumentOutOfRangeException(nameof(slot), slot, $"a slot is 0 to {Slots - 1}");
        return slot;
    }

#region gripped
    /// <summary>The character holding this one, or null.</summary>
    public Character? Gripper { get; private set; }

    /// <summary>The character this one holds, or null.</summary>
    public Character? GrippedCharacter { get; private set; }

    public bool IsGripped => Gripper is not null;

    public bool IsGripping => GrippedCharacter is not null;

    /// <summary>How the grip works.</summary>
    public GripType GripType { get; private set; }

    /// <summary>How much struggling the grip holds before the victim breaks free.</summary>
    public int BreakFreeTolerance { get; private set; }

    /// <summary>How much the victim has struggled.</summary>
    public int BreakFreeCounter { get; private set; }

    /// <summary>Damage the gripped character has dealt since taking hold.</summary>
    public float GripDamageAccumulation { get; private set; }

    public bool GripAttacking { get; internal set; }
    public string? NextGripAttackAnimation { get; internal set; }

    /// <summary>Arms a grip attack with <paramref name="clip"/>, unless one is already pending outside the grip attack state.</summary>
    public void DamageGripped(string clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        if (GripAttacking && NextGripAttackAnimation is not null && State is not GripAttackState)
        {
            return;
        }

        NextGripAttackAnimation = clip;
        GripAttacking = true;
        AllowAttackRotate = false;
    }

    public string? DropAnimation { get; set; }

    public GripThrowAim? GripThrow { get; set; }

    /// <summary>Whether this character is ridden by its gripper.</summary>
    public bool IsStumbling => Gripper is not null && GripType is GripType.Ride;

    /// <summary>Whether the grip should be let go.</summary>
    public bool ShouldReleaseGrip => GrippedCharacter is not {} victim
        || victim.Statuses.Has(StatusEffects.Burning) || victim.IsImmortal
        || victim.BreakFreeCounter >= BreakFreeTolerance || GripDamageAccumulation > Template.HitTolerance;

    /// <summary>Grips <paramref name="victim"/>; false if it cannot be taken.</summary>
    public bool GripCharacter(Character victim, GripType type, int bone, int tolerance)
    {
        ArgumentNullException.ThrowIfNull(victim);
        // A grip is refused for itself, for a victim that is already held, dead, drowning,
        // immortal, ethereal or too heavy, while the gripper is knocked down, and for a ride when
        // the victim has no stumble clip. Past these checks, a tolerance of 0 or less becomes
        // LeastBreakFreeTolerance.
        if (victim == this || victim.IsGripped || victim.Dead || victim.HitPoints <= 0f || victim.IsDrowning
            || victim.IsImmortal || victim.IsEthereal || victim.Body.Body.Mass > MaxGripMass
            || IsKnockedDown || State is KnockDownState
            || type == GripType.Ride && !victim.HasAnimation("move_stumble"))
            return false;
        (GripType, BreakFreeTolerance, GripDamageAccumulation, GripBone) =
            (type, tolerance > 0 ? tolerance : LeastBreakFreeTolerance, 0f, bone);
        // Before it is taken, the victim lets go of anything it holds and is freed from
        // entanglement. Below, the two bodies are set to ignore each other so the physics does not
        // force them apart.
        victim.ReleaseAttachedCharacter();
        victim.ReleaseEntanglement();
        // The held body is turned half round relative to the grip bone.
        gripBind = Matrix4x4.CreateRotationY(MathF.PI);
        (victim.Gripper, GrippedCharacter, victim.GripType) = (this, victim, type);
        (BreakFreeCounter, victim.BreakFreeCounter) = (0, 0);
        (Body.IgnoredBody, victim.Body.IgnoredBody) = (victim.Body.Body, Body.Body);
        return true;
    }

    /// <summary>Frees the held character and puts its body down on the ground.</summary>
    public void ReleaseAttachedCharacter()
    {
        GripDamageAccumulation = 0f;
        GripThrow = null;
        if (GrippedCharacter is not { } victim)
        {
            return;
        }
        // The victim may walk again only when the gripper is in none of these states.
        var busy = State is BusyState or DeadState or DropState or LandState or IdleState or JumpState
            or MoveState or EntangledState or GripAttackState or RessurectionState;
        victim.Body.AllowMove = !busy;
        victim.Body.AllowRotate = true;
        victim.BreakFreeCounter = 0;
        (GrippedCharacter, victim.Gripper) = (null, null);
        (Body.IgnoredBody, victim.Body.IgnoredBody) = (null, null);
        victim.PutDown();
    }

    /// <summary>Lets go of the character doing the gripping, if there is one.</summary>
    public void ReleaseFromGripper() => Gripper?.ReleaseAttachedCharacter();

    /// <summary>Moves the body onto the ground below it, if any is within reach.</summary>
    private void PutDown()
    {
        if (world.IsDisposed || world.IsStepping || Body.Body.IsRemoved)
            return;
        var at = Position;
        // The search reaches 3 units up and down, and the body is set down with its bottom 0.1
        // above the ground.
        if (world.CastSegment(at + Vector3.UnitY * 3f, at - Vector3.UnitY * 3f, null, true) is { } hit)
            Body.Body.Position = hit.Position + Vector3.UnitY * (Body.Shape.Radius + Body.Shape.Length / 2 + ZapTime);
    }

    /// <summary>Struggles against a grip or entanglement; non-players only every <see cref="BreakFreeInterval"/>.</summary>
    internal void Struggle()
    {
        // Players struggle on every press; others at most once every BreakFreeInterval.
        if (!IsPlayer && breakFreeTimer > 0f)
            return;
        // The strength is truncated to a whole number, so a strength below 1 adds nothing.
        BreakFreeCounter += (int)Template.BreakFreeStrength;
        // Earth loosens the entanglement by 0.5, without the full release that fire would give.
        DecreaseEntanglement(0.5f, Elements.Earth);
        breakFreeTimer = IsPlayer ? 0f : BreakFreeInterval;
    }

    /// <summary>Counts damage the gripped character deals to its gripper.</summary>
    private void NoteGripDamage(Entity attacker, float dealt)
    {
        if (GrippedCharacter is null || !ReferenceEquals(attacker, GrippedCharacter) || dealt <= 0f)
            return;
        GripDamageAccumulation += dealt;
        // A gripper hurt by its victim during a grip attack goes back to plain gripping.
        if (State is GripAttackState)
            ChangeState(CharacterStates.Gripping);
    }

    /// <summary>Keeps a held character where the grip is, and lets go once either side is dead
    /// or the grip should be released.</summary>
    private void UpdateGrip()
    {
        if (GrippedCharacter is { } victim)
        {
            if (HitPoints <= 0f || Dead || victim.Dead || victim.HitPoints <= 0f || ShouldReleaseGrip)
                ReleaseAttachedCharacter();
            else if (GripType == GripType.Bind)
            {
                var frame = gripBind * BoneWorldOrRoot(GripBone);
                Place(victim, frame.Translation, frame);
            }
            else if (GripType is GripType.Hold)
            {
                victim.Body.SpeedMultiplier = 0f;
                victim.Body.AllowMove = false;
                victim.Body.AllowRotate = false;
                var onSpot = victim.Position - Position;
                // Coincident bodies fall back to -Z, so the normalisation never divides by zero.
                var outward = onSpot.LengthSquared() > 1e-8f ? Vector3.Normalize(onSpot) : -Vector3.UnitZ;
                // The gripper stands touching the victim, facing it.
                Body.Body.Position = victim.Position - outward * (Body.Shape.Radius + victim.Body.Shape.Radius);
                Body.Body.Velocity = Vector3.Zero;
                Body.Face(outward);
            }
        }
        if (Gripper is not { } gripper)
            return;
        if (Dead || gripper.Dead)
        {
            gripper.ReleaseAttachedCharacter();
            return;
        }
        if (GripType is GripType.Ride)
        {
            // For a ride, this character carries its gripper. The rider is set on this character's
            // grip bone and raised along the frame's up row by its own capsule's half height.
            var frame = Matrix4x4.CreateRotationY(MathF.PI / 2f)
                * Matrix4x4.CreateRotationX(MathF.PI / 2f) * gripper.gripBind * BoneWorldOrRoot(gripper.GripBone);
            var axis = Vector3.Normalize(new Vector3(frame.M21, frame.M22, frame.M23))
                * (gripper.Body.Shape.Length / 2 + gripper.Body.Shape.Radius);
            Place(gripper, frame.Translation + axis, frame);
        }
        else
            gripper.Body.SpeedMultiplier = 0f;
    }

    /// <summary>The world matrix of <paramref name="bone"/>, or the character's root when there
    /// is no such bone.</summary>
    private Matrix4x4 BoneWorldOrRoot(int bone) =>
        Skeleton is {} found && bone >= 0 && bone < found.Bones.Count ? BoneWorld(bone) : root;

    /// <summary>Puts a body at a point with its velocity cleared, facing along the frame's -Z.</summary>
    private static void Place(Character who, Vector3 at, Matrix4x4 frame)
    {
        // A non-finite bone frame leaves the body where it is.
        if (!float.IsFinite(at.X + at.Y + at.Z))
            return;
        who.Body.Body.Position = at;
        who.Body.Body.Velocity = Vector3.Zero;
        var facing = new Vector3(-frame.M31, 0f, -frame.M33);
        if (facing.LengthSquared() > 1e-8f)
            who.Body.Face(Vector3.Normalize(facing));
    }
#endregion

#region drowning
    /// <summary>Whether the character has drowned.</summary>
    public bool IsDrowning { get; private set; }

    /// <summary>What a step in liquid does to the body: wets it or, in lava, burns it, and
    /// over its head drowns it.</summary>
    internal void Wade(float dt)
    {
        if (!Body.IsInWater || !(dt > 0f))
            return;
        var depth = Body.WaterDepth;
        var lava = Body.LiquidMaterial == Liquids.Liquid.LavaMaterial;
        // Statuses build only from WadingDepth down, and not behind an active non-solid shield.
        // Their magnitude grows with depth and time: depth 0.5 over a 1/60 s step adds about
        // 0.0083 wet, or about 0.17 burning in lava.
        if (depth >= WadingDepth && SelfShield is not { IsActive: true, IsSolid: false } && !IsImmortal && !IsEthereal)
            AddStatus(lava
                ? new(StatusEffects.Burning, LavaDps, LavaBurnRate * depth * dt, false, 0f)
                : new(StatusEffects.Wet, 0f, depth * dt, false, 0f));
        // Drowning starts once the depth reaches the radius plus half the length; radius 0.5 and
        // length 1 drown at depth 1.
        if (HitPoints > 0f && !Dead && depth >= Body.Shape.Radius + Body.Shape.Length / 2)
            Drown(depth, lava);
    }

    /// <summary>Drowns the character: grips and holds released, hit points gone, the body held
    /// at the surface, and the drowning effect raised.</summary>
    private void Drown(float depth, bool lava)
    {
        IsDrowning = true;
        // Taken first, because letting the gripper go puts this body down on the ground, and the
        // corpse should stay where it drowned.
        var spot = Body.Body.Position;
        ReleaseFromGripper();
        ReleaseAttachedCharacter();
        RemoveInvisibility();
        ReleaseEntanglement();
        HitPoints = 0f;
        // A drowned corpse counts down from 10, so it may be removed 20 s later.
        corpseTimer = DrownedCorpseTime;
        stunTimer = 0f;
        fearTimer = 0f;
        EndCharm();
        Body.Body.Position = spot + new Vector3(0f, depth, 0f);
        Body.Body.Velocity = Vector3.Zero;
        // With gravity off, the body stays at the surface.
        Body.Body.AffectedByGravity = false;
        RaiseCue(new WorldEffectCue(lava ? "lava_drown" : "water_drown", Body.Body.Position + new Vector3(0f, Body.HeightOffset, 0f), Body.Facing));
        DieUnlessDying();
    }
#endregion

    public Player? Player { get; set; }

    /// <summary>Boost points held, until they are spent.</summary>
    public int Boosts { get; internal set; }

    /// <summary>Seconds until another Boost lands.</summary>
    public float BoostCooldown { get; private set; }

    public bool IsHasted => hasteTime > 0f;

    public bool IsEnchanted => enchantTime > 0f;

    public bool IsLevitating => levitateTime > 0f && !Dead;

    /// <summary>The magick button: turns a recognised queue into a magick and casts it, or
    /// struggles while entangled or gripped, or boosts a shield.</summary>
    public void Boost()
    {
        if (Dead || State == CharacterStates.Charge)
            return;
        // A magick is recognised only while nothing is being cast.
        var noCast = CurrentSpell is null && CastType is CastType.None or CastType.Magick;
        var magick = noCast ? MagickBook.Recognize(SpellQueue.Entries) : MagickType.None;
        if (magick is not MagickType.None && MayCast(magick))
            SpellQueue = SpellQueue.WithMagick(magick);
        if (noCast && SpellQueue.Count > 0 && SpellQueue.Entries[0].Magick is not MagickType.None)
        {
            CastType = CastType.Magick;
            // While frozen, flying or knocked down, an instant magick is cast at once, because the
            // cast state will not run then.
            if (MagickEffects.IsInstant(Spell.Magick)
                && (Statuses.Has(StatusEffects.Frozen) || State == CharacterStates.Flying || State == CharacterStates.KnockDown))
                CastSpell(true);
            return;
        }
        if (IsEntangled || IsGripped)
        {
            Struggle();
            if (State != CharacterStates.Cast)
                GoToAnimation("spec_entangled_attack", ZapTime);
            return;
        }
        if (ShieldToBoost() is not null || SelfShield is { IsBubble: true })
            BoostAgain();
    }

    /// <summary>Whether a magick is allowed in the session; without a session all are.</summary>
    public bool MayCast(MagickType magick) =>
        Manager?.Session is not {} session || session.IsMagickAllowed(Player, magick);

    /// <summary>The nearest standing shield ahead within reach, or null.</summary>
    public SpellShield? ShieldToBoost()
    {
        if (Manager is not {} manager)
            return null;

        var toward = Body.Facing;
        toward.Y = 0f;
        toward = toward.LengthSquared() > 1e-12f ? Vector3.Normalize(toward) : -Vector3.UnitZ;
        var origin = Position;
        // Distances and the angle are measured on the ground plane from the character's foot
        // point.
        origin.Y = 0f;
        var ray = new Segment(Position, toward * BoostReach);

        SpellShield? best = null;
        float bestDistance = BoostReach * BoostReach;
        foreach (var shield in manager.Shields.OfType<SpellShield>())
        {
            if (shield.HitPoints <= 0f || !shield.SegmentIntersect(ray, 0f, out var hit))
                continue;
            hit.Y = 0f;
            var toHit = hit - origin;
            var distance = toHit.LengthSquared();
            if (distance >= bestDistance)
                continue;
            // A hit right at the character passes the angle test.
            if (distance > float.Epsilon && MathF.Acos(Math.Clamp(
                    Vector3.Dot(Vector3.Normalize(toHit), toward), -1f, 1f)) >= BoostAngle)
                continue;
            (best, bestDistance) = (shield, distance);
        }
        return best;
    }

    /// <summary>Adds a Boost, one more with the shield boost ability, counting afresh outside
    /// the boost state, scaled by <see cref="BoostFactor"/>.</summary>
    private void BoostAgain()
    {
        // Outside the boost state the count starts over at one, without the ability's extra Boost.
        // Inside it, 2 held with the ability and a factor of 2 become (2 + 1 + 1) × 2 = 8.
        var boosts = Boosts + 1 + (HasPassiveAbility(PassiveAbility.ShieldBoost) ? 1 : 0);
        if (State != CharacterStates.Boost)
            boosts = 1;
        (Boosts, BoostCooldown) = (boosts * BoostFactor, BoostCooldownTime);
    }

    /// <summary>Spends the pending Boosts on the character's bubble or the shield ahead;
    /// false when there is nothing to boost.</summary>
    internal bool SpendBoosts()
    {
        if (SelfShield is Spells.Effects.SelfShield bubble && bubble.IsBubble)
        {
            // A negative absorb restores the bubble, by 50 for each Boost.
            bubble.AbsorbOverTime(-BubbleBoost * Boosts, Elements.Shield);
            Boosts = 0;
            return true;
        }
        if (ShieldToBoost() is not { } shield)
            return false;
        // Each Boost repairs a standing shield by 100.
        shield.Repair(ShieldBoost * Boosts);
        Boosts = 0;
        return true;
    }

    /// <summary>Puts the character under Haste for <paramref name="duration"/> seconds.</summary>
    public void Haste(float duration)
    {
        if (!float.IsFinite(duration))
            throw new ArgumentOutOfRangeException(nameof(duration));
        hasteTime = duration;
    }

    /// <summary>Puts the character under Enchant for <paramref name="duration"/> seconds.</summary>
    public void Enchant(float duration)
    {
        if (!float.IsFinite(duration))
            throw new ArgumentOutOfRangeException(nameof(duration));
        enchantTime = duration;
        enchanted = true;
    }

    /// <summary>Adds one status effect, scaled by the defences.</summary>
    internal void AddStatus(StatusEffect effect) =>
        Statuses = Statuses.Add(effect, Defences).Set;

    /// <summary>Stuns the character for <paramref name="seconds"/>.</summary>
    public void Stun(float seconds)
    {
        if (!float.IsFinite(seconds) || !(seconds >= 0f))
            throw new ArgumentOutOfRangeException(nameof(seconds));
        stunTimer = seconds;
    }

    public void Unstun() => stunTimer = 0f;

    /// <summary>Levitates the character for <paramref name="duration"/> seconds with gravity off.</summary>
    public void SetLevitate(float duration)
    {
        if (!(duration > 0f))
        {
            StopLevitate();
            return;
        }
        levitateTime = duration;
        Body.Body.AffectedByGravity = false;
    }

    /// <summary>Ends the levitation; gravity returns unless the character flies.</summary>
    public void StopLevitate()
    {
        levitateTime = 0f;
        Body.Body.AffectedByGravity = !Template.Flies;
    }

    /// <summary>Casts the magick of the current spell, leaving the spell empty.</summary>
    private void CastMagick()
    {
        var magick = Spell.Magick;
        Spell = default;
        if (State != CharacterStates.Cast)
            CastType = CastType.None;
        MagickEffects.For(magick)?.Execute(this);
    }

    /// <summary>Counts the magick timers down: Boost cooldown, Haste, Enchant and Levitate.</summary>
    private void UpdateMagicks(float dt)
    {
        BoostCooldown = MathF.Max(0f, BoostCooldown - dt);
        if (hasteTime > 0f)
        {
            hasteTime -= dt;
            if (Dead)
                hasteTime = 0f;
            else
                Body.SpeedMultiplier *= 2f - MathF.Pow(0.5f, hasteTime);
        }
        UpdateEnchantment(dt);
        // A corpse stops levitating, and gravity returns.
        if (levitateTime > 0f && Dead)
            StopLevitate();
        if (levitateTime > 0f)
        {
            levitateTime -= dt;
            Hover(dt);
            if (levitateTime <= 0f)
                StopLevitate();
        }
    }

    /// <summary>Counts the Enchantment down; in its last four seconds it fades out with a sound.</summary>
    private void UpdateEnchantment(float dt)
    {
        if (enchantTime <= 0f)
            return;
        enchantTime -= dt;
        if (enchantTime <= 0f)
        {
            // When the enchantment ends, the self-cast auras go with it.
            ClearSelfCastAuras();
            return;
        }
        if (enchantTime < 4f)
        {
            // The end sound and look are raised once, on entering the last 4 s.
            if (enchanted)
            {
                enchanted = false;
                RaiseCue(new SoundCue("woot_magick_enchantment_debuff", AudibleRegion.Everywhere, Position, Body.Facing));
                RaiseCue(new ItemEffectEndCue(EnchantmentLook));
            }
            if (!Dead)
                Body.SpeedMultiplier *= 1f - MathF.Pow(0.75f, enchantTime);
        }
        else if (!Dead)
            Body.SpeedMultiplier *= 2f - MathF.Pow(0.5f, enchantTime - 4f);
    }

    /// <summary>Keeps a levitating body hovering: lifted when liquid or ground is close below,
    /// sinking faster and faster otherwise.</summary>
    private void Hover(float dt)
    {
        // Moving a body is not allowed during a physics step.
        if (world.IsDisposed || world.IsStepping)
            return;
        var offset = Body.HeightOffset * 0.5f;
        var top = Position + Vector3.UnitY * offset;
        // The probe runs 0.75 below the top, shortened by the same offset.
        var bottom = top + Vector3.UnitY * (-0.75f + offset);
        var velocity = Body.Body.Velocity;
        var liquid = LiquidUnder(top, bottom);
        if (liquid is { } toUp)
        {
            // The closer the liquid or ground, the stronger the lift. A hit a quarter of the way
            // along the probe adds 0.5625 to the upward speed.
            velocity.Y += (1f - toUp) * 0.75f;
            levitationFall = 0f;
        }
        else if (world.CastSegment(top, bottom, null, true) is { } up)
        {
            velocity.Y += (1f - up.Fraction) * 0.75f;
            levitationFall = 0f;
        }
        else
        {
            // With nothing below, the sink rate grows from 0.5 to 2 per second squared over 2 s,
            // and it resets on touching anything.
            velocity.Y -= dt * (0.5f + 1.5f * levitationFall);
            levitationFall = MathF.Min(levitationFall + dt * 0.5f, 1f);
        }
        Body.Body.Velocity = velocity;
    }

    /// <summary>The fraction along <paramref name="from"/> to <paramref name="to"/> where the ray
    /// first meets a liquid of the arena, or null.</summary>
    private float? LiquidUnder(Vector3 from, Vector3 to)
    {
        foreach (var liquid in Manager?.Liquids ?? [])
            if (liquid.Meets(from, to, false, false, out var hit, out _))
                return (from - hit).Length() / MathF.Max((to - from).Length(), 1e-6f);
        return null;
    }

    /// <summary>Brings the character back to life with a share of its health.</summary>
    internal void Rise(float share)
    {
        Dead = false;
        HitPoints = MaxHitPoints * share;
        // Falls back to the hit clip when there is no revive clip.
        SpawnAnimation = HasAnimation("revive") ? "revive" : "hit";
        ChangeState(CharacterStates.Ressurection);
    }

    /// <summary>A book of magick within reach, or null.</summary>
    public BookOfMagick? FindBook() => Manager?.Query(Position, PickUpReach, false, false).OfType<BookOfMagick>().FirstOrDefault();

    /// <summary>Unlocks a book of magick in reach and plays the pickup animation.</summary>
    public bool PickUp(BookOfMagick book)
    {
        ArgumentNullException.ThrowIfNull(book);
        if (Dead || Manager is null || !ReferenceEquals(book.Manager, Manager) || Vector3.Distance(book.Position, Position) > PickUpReach + book.Radius
            || !book.Unlock(Player!))
            return false;
        PlayAttack("pickup_magick", false);
        RaiseScriptTrigger(book.OnPickupTrigger);
        return true;
    }

    public bool CannotDieWithoutExplicitKill { get; set; }

    /// <summary>Ends the character for good: no spell, auras, buffs or shield, dead without
    /// rising, and removable at once.</summary>
    public void Terminate()
    {
        // The character becomes removable at once, even with RemoveAfterDeath off, and never rises
        // because the revive timer is NaN.
        StopSpell();
        auras.Clear();
        buffs.Clear();
        RemoveSelfShield();
        StopLevitate();
        (HitPoints, Dead, discarded, undieTimer) = (0f, true, true, float.NaN);
    }

    /// <summary>Marks the corpse removable.</summary>
    internal void RemoveCorpse() => discarded = true;

    /// <summary>The spell being channelled, if any; clearing it clears the cast type too.</summary>
    public SpellEffect? CurrentSpell
    {
        get => currentSpell;
        internal set
        {
            currentSpell = value;
            if (value is null)
                castType = CastType.None;
        }
    }

    /// <summary>The cast button held down, or <see cref="CastType.None"/>.</summary>
    public CastType HeldCast { get; private set; }

    public float AdditionalPushRadius { get; set; }

    /// <summary>The faction the character acts for: friendly while a non-player is charmed.</summary>
    public Factions Factions => IsCharmed && !IsPlayer ? Factions.Friendly : OwnFactions;

    /// <summary>Who the character is loyal to, charm aside.</summary>
    public Factions OwnFactions
    {
        // An explicit faction, whether from a summoner, a confusion or this setter, overrides the
        // template's.
        get => factions ?? Template.Factions;
        set => factions = value;
    }

    public bool IsFeared => fearTimer > 0f && !Dead;

    /// <summary>What the character fears: the one it fears, or the spot.</summary>
    public Vector3 FearPosition => fearedBy?.Position ?? fearPosition;

    public bool IsCharmed => charmTimer > float.Epsilon;

    /// <summary>The entity who set the charm, null once it ends.</summary>
    public Entity? CharmOwner { get; private set; }

    public bool IsConfused => confuseTimer > 0f;

    public bool IsSummoned => SummonMaster is not null;

    /// <summary>The character that summoned this one.</summary>
    public Character? SummonMaster { get; private set; }

    /// <summary>Ties the character to its summoner and its faction.</summary>
    public void Summoned(Character master)
    {
        ArgumentNullException.ThrowIfNull(master);
        (SummonMaster, factions) = (master, master.Factions);
    }

    internal Vector3? WantedMovement { get; set; }

    public float WanderAngle { get; internal set; }

    /// <summary>Frightens the character away from a spot for <see cref="FearTime"/> seconds.</summary>
    public void Fear(Vector3 from)
    {
        if (!CanFear())
            return;
        (fearTimer, fearedBy, fearPosition) = (FearTime, null, from);
    }

    /// <summary>Frightens the character away from another for <see cref="FearTime"/> seconds.</summary>
    public void Fear(Character by)
    {
        ArgumentNullException.ThrowIfNull(by);
        if (CanFear())
            (fearTimer, fearedBy) = (FearTime, by);
    }

    public void RemoveFear() => (fearTimer, fearedBy) = (0f, null);

    /// <summary>Charms the character for <paramref name="seconds"/>, unless it cannot be charmed.</summary>
    public void Charm(Entity by, float seconds)
    {
        ArgumentNullException.ThrowIfNull(by);
        if (Template.Uncharmable)
            return;
        (CharmOwner, charmTimer) = (by, seconds);
        Mind?.DropToIdle();
    }

    public void EndCharm() => (charmTimer, CharmOwner) = (0f, null);

    /// <summary>Confuses the character; a non-player loses its faction meanwhile.</summary>
    public void Confuse(float seconds)
    {
        // The duration is not checked, and a non-player loses every faction while confused.
        confuseTimer = seconds;
        if (!IsPlayer)
            factions = Factions.None;
    }

    /// <summary>Ends the confusion; the faction is the summoner's again, or the template's.</summary>
    public void EndConfusion()
    {
        confuseTimer = 0f;
        // Any faction set before is dropped: the summoner's comes back, or the template's once
        // this is null.
        factions = SummonMaster?.Factions;
    }

    /// <summary>Removes every status, hold and magick effect; a summoned character dies.
    /// Returns whether anything was removed.</summary>
    internal bool Nullify()
    {
        StopStatuses(StatusEffects.Burning | StatusEffects.Wet | StatusEffects.Frozen
            | StatusEffects.Cold | StatusEffects.Poisoned | StatusEffects.Healing
            | StatusEffects.Greased | StatusEffects.Steamed);
        // Gathered before clearing, so the result says whether anything was on.
        var held = IsEntangled || SelfShield is not null || IsFeared || IsCharmed
            || IsConfused || IsInvisible || CurrentSpell is not null || SpellQueue.Count > 0
            || Spell.Element != Elements.None;
        ReleaseEntanglement();
        RemoveSelfShield();
        RemoveFear();
        EndCharm();
        EndConfusion();
        RemoveInvisibility();
        StopSpell();
        ResetSpell();
        SpellQueue = SpellQueue.Cleared();
        StopLevitate();
        hasteTime = 0f;
        enchantTime = 0f;
        auras.Clear();
        // A summoned character does not survive being nullified.
        if (IsSummoned)
        {
            Kill();
            return true;
        }
        return held;
    }

    /// <summary>Removes statuses, holds, the spell and the auras.</summary>
    public void RemoveStatusEffects()
    {
        StopStatuses(StatusEffects.Burning | StatusEffects.Wet | StatusEffects.Frozen
            | StatusEffects.Cold | StatusEffects.Poisoned | StatusEffects.Healing
            | StatusEffects.Greased | StatusEffects.Steamed);
        ReleaseEntanglement();
        RemoveSelfShield();
        RemoveFear();
        RemoveInvisibility();
        StopSpell();
        SpellQueue = SpellQueue.Cleared();
        StopLevitate();
        auras.Clear();
    }

    /// <summary>
    /// This uses the current factions, so a charmed non-player is tested as Friendly.
    /// </summary>
    private bool CanFear() =>
        (Factions & (Factions.Demon | Factions.Undead)) == 0 && !Template.Fearless;

    private void UpdateMind(float dt)
    {
        if (fearTimer > 0f)
            if ((fearTimer -= dt) <= 0f)
                fearedBy = null;
        if (IsCharmed)
            if ((charmTimer -= dt) <= 0f)
                EndCharm();
        // Confusion also ends once the hit points are gone.
        if (confuseTimer > 0f)
            if ((confuseTimer -= dt) <= 0f || HitPoints <= 0f)
                EndConfusion();
    }

    /// <summary>The melee damage multiplier while boosted; zero without a boost.</summary>
    public float MeleeBoostAmount { get; private set; }

    public bool IsMeleeBoosted => meleeBoostTimer > 0f;

    private void CountDownMeleeBoost(float dt)
    {
        if ((meleeBoostTimer -= dt) <= 0f)
            MeleeBoostAmount = 0f;
    }

    /// <summary>Multiplies the character's melee damage by <paramref name="amount"/> for
    /// <see cref="MeleeBoostTime"/> seconds.</summary>
    public void BoostMelee(float amount)
    {
        if (!float.IsFinite(amount))
            throw new ArgumentOutOfRangeException(nameof(amount), amount, "must be finite");
        (MeleeBoostAmount, meleeBoostTimer) = (amount, MeleeBoostTime);
    }

    /// <summary>The damage scaled by <see cref="MeleeBoostAmount"/> while the boost runs.</summary>
    public DamageEntry MeleeBoosted(DamageEntry damage) =>
        IsMeleeBoosted ? damage with { Amount = damage.Amount * MeleeBoostAmount } : damage;

    /// <summary>Restores hit points, unless the character is immortal or dead.</summary>
    internal void Heal(float amount)
    {
        if (IsImmortal || Dead)
            return;
        RemoveInvisibility();
        HitPoints += amount;
    }

    internal void Hurt(float amount, Elements element) => DamageOverTime(amount, element);

    /// <summary>Uses a held item's special ability.</summary>
    public bool UseSpecialAbility(int slot) =>
        HeldItem(slot) is {} held && SpecialAbilities.Use(this, held);

    /// <summary>Queues an attack clip.</summary>
    public void PlayAttack(string animation, bool allowRotate)
    {
        ArgumentException.ThrowIfNullOrEmpty(animation);
        (NextAttackAnimation, Attacking, AllowAttackRotate) = (animation, true, allowRotate);
    }

    /// <summary>Runs the passives of the held items and announces a recharged special ability.</summary>
    private void RunPassives(float dt)
    {
        foreach (var slot in equipment)
        {
            var held = slot.Item;
            if (held is not { IsAttached: true })
                continue;
            Items.Passives.Run(this, held, dt);
            if (held.TickSpecial(dt))
            {
                RaiseCue(new ItemEffectCue("special_ready", held.Tip, Body.Facing, false, held.PassiveSource));
                RaiseCue(new SoundCue("staff_recharge01", AudibleRegion.TriggeredAreas, held.Tip, Body.Facing));
            }
        }
    }

    public bool IsInvisible => invisibleTime > 0f;

    public bool IsHidden { get; set; }

    /// <summary>The character's current alpha; setting it sets the target too.</summary>
    public float EtherealAlpha
    {
        get => alpha;
        set => alpha = alphaTarget = Finite(value, nameof(EtherealAlpha));
    }

    /// <summary>Goes in or out of the ethereal look towards an alpha; going in cancels statuses.</summary>
    public void Ethereal(bool ethereal, float target, float speed)
    {
        (alphaTarget, alphaSpeed, IsEthereal) = (Finite(target, nameof(target)), Finite(speed, nameof(speed)), ethereal);
        if (ethereal)
            StopStatuses(EtherealCures);
    }

    /// <summary>Hides the character for <paramref name="seconds"/>; its shield goes.</summary>
    public void SetInvisible(float seconds)
    {
        // Negative times hide nothing, and NaN is refused.
        invisibleTime = MathF.Max(0f, NotNaN(seconds, nameof(seconds)));
        if (invisibleTime > 0f)
            RemoveSelfShield();
    }

    public void RemoveInvisibility() => invisibleTime = 0f;

    public bool JustCastInvisible { get; set; }

    /// <summary>Turns off the statuses among <paramref name="types"/>.</summary>
    public void StopStatuses(StatusEffects types) => Statuses = Statuses.Without(types);

    /// <summary>
    /// This overwrites the time, unlike MakeImmortal, which only extends it.
    /// </summary>
    internal void SetImmortalTime(float seconds) => immortalTime = Finite(seconds, nameof(seconds));

    /// <summary>Lets the character ignore collisions for <paramref name="seconds"/>.</summary>
    internal void IgnoreCollisions(float seconds) => intangibleTime = Finite(seconds, nameof(seconds));

    /// <summary>Reshapes the character's capsule.</summary>
    public void SetCapsule(float radius, float length)
    {
        radius = MathF.Max(radius, 0.01f);
        length = MathF.Max(length, 0.01f);
        if (radius != Body.Shape.Radius || length != Body.Shape.Length)
            Body.Reshape(radius, length);
    }

    /// <summary>Puts the template's own capsule back.</summary>
    public void ResetCapsule() => SetCapsule(Template.Radius, Template.Length);

    /// <summary>
    /// Throws the character at the given elevation so it lands <paramref name="delta"/> away.
    /// False when it cannot jump: entangled, dead, no horizontal distance or no solution.
    /// </summary>
    public bool Jump(Vector3 delta, float elevation)
    {
        if (IsEntangled || Dead)
            return false;
        var flat = delta;
        flat.Y = 0f;
        var distance = flat.Length();
        if (distance < float.Epsilon)
            return false;
        var (sin, cos) = MathF.SinCos(elevation);
        var along = flat / distance * cos;
        along.Y = sin;
        // This is the launch speed for range d, height change h and elevation θ: v² = g·d² /
        // (2(d·tanθ − h)·cos²θ). For g 9.81, d 10, θ 45° and h 0 it is about 9.9. A target on or
        // above the line of elevation gives no finite speed, and the jump is refused.
        var impulse = MathF.Sqrt(
            MathF.Abs(world.Settings.Gravity.Y) * distance * distance
            / (2f * (distance * sin / cos - delta.Y) * cos * cos));
        if (!float.IsFinite(impulse))
            return false;
        Body.Jump(along * impulse);
        return true;
    }

    /// <summary>Puts a cue out to the character's listeners and its arena.</summary>
    internal void RaiseCue(AnimationCue cue)
    {
        Cue?.Invoke(this, cue);
        Manager?.RaiseCue(this, cue);
    }

    private void CountDownActionTimers(float dt)
    {
        intangibleTime = MathF.Max(0f, intangibleTime - dt);
        invisibleTime = MathF.Max(0f, invisibleTime - dt);
    }

    /// <summary>Moves the alpha towards its target.</summary>
    private void UpdateLooks(float dt) => alpha += (alphaTarget - alpha)
        * Math.Clamp(alphaSpeed * dt, 0f, 1f);

    private static float NotNaN(float value, string name) =>
        !float.IsNaN(value) ? value : throw new ArgumentOutOfRangeException(name, value, "must be a number");

    public void BreakFree() => Struggle();

    /// <summary>Cancels an attack in progress.</summary>
    public void StopAttacking()
    {
        Attacking = false;
        Dashing = false;
        NextAttackAnimation = null;
    }

    /// <summary>Whether the character has panicked.</summary>
    public bool IsPanicking => panic - Template.MaxPanic > float.Epsilon && !Dead;

    /// <summary>Sends the character into panic straight away.</summary>
    public void OrderPanic()
    {
        ChangeState(CharacterStates.Panic);
        // Panic is set to DrownedCorpseTime's value, 10, which counts as panicking only while
        // MaxPanic is below 10.
        panic = DrownedCorpseTime;
    }

    private void UpdatePanic(float dt)
    {
        // The timer is counted here, so the break-free wait only runs while the character is
        // alive.
        breakFreeTimer -= dt;
        if (Statuses.Has(StatusEffects.Steamed))
        {
            // Steam takes precedence and leaves the burning flag alone. Panic is the status
            // magnitude above MaxPanic, so IsPanicking needs a magnitude above twice MaxPanic. For
            // example, MaxPanic 10 and burning 25 give panic 15, which panics.
            panic = MathF.Max(Statuses[StatusEffects.Steamed].Magnitude - Template.MaxPanic, 0f);
            return;
        }
        if (Statuses.Has(StatusEffects.Burning))
        {
            panic = MathF.Max(Statuses[StatusEffects.Burning].Magnitude - Template.MaxPanic, 0f);
            burnt = true;
        }
        else if (burnt)
        {
            // Once the fire is out, the panic it caused clears.
            panic = 0f;
            burnt = false;
        }
    }

    /// <summary>Whether the character is inflating before bursting.</summary>
    public bool IsBloating { get; private set; }

    /// <summary>Whether the character died by bursting.</summary>
    public bool IsBloatKilled { get; private set; }

    /// <summary>Starts dying by bursting: a character with gibs inflates for
    /// <see cref="BloatTime"/> and then bursts; without gibs it bursts at once.</summary>
    public void BloatKill(Elements element, Entity? killer)
    {
        // Ignored while already bloating or dead, and a character without gibs and with no hit
        // points left cannot burst.
        if (IsBloating || Dead || (!Template.HasGibs && HitPoints <= 0f))
            return;
        RemoveInvisibility();
        (bloatElement, bloatKiller) = (element, killer);
        if (Template.HasGibs)
        {
            // Hit points drop to 0 here; Update holds off death while the character bloats.
            IsBloating = true;
            (bloatTimer, HitPoints) = (0f, 0f);
            RaiseCue(new SoundCue("spell_arcane_ray_stage3", AudibleRegion.PlayingArea, Position, Body.Facing));
        }
        else
            Burst();
    }

    private void UpdateBloat(float dt)
    {
        if (!IsBloating)
            return;
        if ((bloatTimer += dt) >= BloatTime)
            Burst();
    }

    /// <summary>The burst: a blast of the killing element around the character, then death by
    /// overkill with gibs or a plain kill without.</summary>
    private void Burst()
    {
        // With element None the character bursts without a blast.
        if (bloatElement is not Elements.None && Manager is { } arena && !world.IsDisposed)
        {
            RaiseCue(new SoundCue("spell_arcane_ray_stage4", AudibleRegion.PlayingArea, Position, Body.Facing));
            // Life heals 180 and anything else hurts 225, at magnitude 1 + MaxHitPoints / 5000, so
            // 1000 hit points give 1.2.
            var life = bloatElement == Elements.Life;
            var damage = new DamageEntry(AttackProperties.Damage, bloatElement,
                life ? -180f : 225f, 1f + MaxHitPoints / 5000f);
            Blasts.Full(arena, world, bloatKiller, null, Radius + BloatReach, Position, [damage], this);
        }
        IsBloating = false;
        if (Template.HasGibs)
        {
            IsBloatKilled = true;
            OverKill();
        }
        else Kill();
    }

    #region Buffs
    /// <summary>Buffs running on the character.</summary>
    public IReadOnlyList<ActiveBuff> Buffs => buffs;
    /// <summary>Auras running on the character.</summary>
    public IReadOnlyList<ActiveAura> Auras => auras;
    public bool IsUndying => undying;

    /// <summary>Puts a buff on the character; a buff already there only gets its time back.
    /// A dead character takes none.</summary>
    public void AddBuff(Buff buff, Character? giver = null)
    {
        ArgumentNullException.ThrowIfNull(buff);
        // A buff already running is refreshed, even on a dead character.
        foreach (var held in buffs)
            if (ReferenceEquals(held.Buff, buff))
            {
                held.Ttl = buff.Ttl;
                return;
            }
        if (Dead || State == CharacterStates.Dead)
            return;
        buff.Validate();
        if (buff is ResistanceBuff resistance)
            // The statuses of a resisted element are scaled at once.
            foreach (var (element, status) in Scaled)
                if ((resistance.Resistance.Against & element) != 0 && Statuses.Has(status))
                    Statuses = Statuses.Scaled(status, resistance.Resistance.Multiplier);
        // This scales the current hit points once, for non-players only; the maximum is rescaled
        // in Act every step.
        if (buff is ModifierBuff { Kind: Modified.HitPoints } modifier && !IsPlayer)
            HitPoints *= modifier.Multiplier;
        buffs.Add(new ActiveBuff(buff, giver));
        BuffsChanged();
    }

    public void AddAura(Aura aura) => auras.Add(new ActiveAura(aura));

    /// <summary>The running damage boosts for the element: multipliers multiply, amounts add.</summary>
    public (float Multiplier, float Addition) DamageBoost(Elements elements)
    {
        var multiplier = 1f;
        float addition = 0f;
        foreach (var held in buffs)
            if (held.Buff is BoostDamageBuff { Damage: var boost } && (boost.Element & elements) != 0)
            {
                // Two boosts of ×1.5 +10 and ×2 +5 give ×3 +15, turning 100 into 315.
                multiplier *= boost.Magnitude;
                addition += boost.Amount;
            }
        return (multiplier, addition);
    }

    /// <summary>The damage with the attacking character's damage boosts applied.</summary>
    public static DamageEntry Boosted(DamageEntry damage, Entity attacker)
    {
        if (attacker is not Character character)
            return damage;
        var (multiplier, addition) = character.DamageBoost(damage.Element);
        return multiplier == 1f && addition == 0f ? damage
            : damage with { Amount = damage.Amount * multiplier + addition };
    }

    /// <summary>The value with the running modifier buffs of <paramref name="kind"/> applied:
    /// multipliers multiply, modifiers add.</summary>
    public float Modify(Modified kind, float value)
    {
        var multiplier = 1f;
        float addition = 0f;
        foreach (var held in buffs)
            if (held.Buff is ModifierBuff modifier && modifier.Kind == kind)
            {
                var reach = multiplier * modifier.Multiplier;
                addition += modifier.Modifier;
                multiplier = reach;
            }
        // The additions are not scaled. With ×2 +5 and ×3 +1, a value of 10 becomes 66.
        return value * multiplier + addition;
    }

    /// <summary>The product of the running aggro reductions; 1 without any.</summary>
    public float AggroMultiplier
    {
        get
        {
            float multiplier = 1f;
            for (var index = 0; index < buffs.Count; index++)
                if (buffs[index].Buff is ReduceAggroBuff { Amount: var amount })
                    multiplier *= amount;
            return multiplier;
        }
    }

    /// <summary>How much each Boost counts: the boost auras, those of the held staff and the
    /// boost buffs multiplied.</summary>
    public int BoostFactor
    {
        get
        {
            var factor = ApplyBoostAuras(1, auras);
            if (HeldItem(StaffSlot) is { } item)
                factor = ApplyBoostAuras(factor, item.Auras);
            // Each amount is truncated, so a boost of 1.5 counts as 1 and one below 1 counts as 0.
            for (var index = 0; index < buffs.Count; index++)
                if (buffs[index].Buff is BoostBuff { Amount: var amount })
                    factor *= (int)amount;
            return factor;
        }
    }

    internal static int ApplyBoostAuras(int boosts, IReadOnlyList<ActiveAura> from)
    {
        // Magnitudes are truncated to whole numbers, as with the boost buffs.
        for (var index = 0; index < from.Count; index++)
            if (from[index].Aura is BoostAura { Magnitude: var amount })
                boosts *= (int)amount;
        return boosts;
    }

    /// <summary>Drives the running auras and wears them off.</summary>
    private void RunAuras(float dt)
    {
        for (var index = 0; index < auras.Count; index++)
        {
            var aura = auras[index];
            aura.Ttl -= dt;
            // An aura runs once more on the step it expires; RemoveAt(index--) keeps the next aura
            // from being skipped.
            Run(aura, dt);
            if (aura.Ttl <= 0f)
                auras.RemoveAt(index--);
        }
    }

    /// <summary>Drives the auras of the attached items.</summary>
    private void RunItemAuras(float dt)
    {
        foreach (var held in equipment)
            foreach (var aura in held.Item is { IsAttached: true } item ? item.Auras : [])
                Run(aura, dt);
    }

    /// <summary>Resets undying and maximum hit points from the template, then drives and
    /// expires the buffs.</summary>
    private void RunBuffs(float dt)
    {
        (undying, MaxHitPoints) = (Template.Undying, Template.MaxHitPoints);
        // The maximum and undying were reset from the template just above; Act raises them again
        // while their buffs run.
        var changed = false;
        for (var index = 0; index < buffs.Count; index++)
        {
            var active = buffs[index];
            // An expired buff is removed before it acts, so it acts once more on the step its time
            // runs out and goes on the next.
            if (active.Ttl <= 0f)
            {
                buffs.RemoveAt(index--);
                changed = true;
                continue;
            }
            active.Ttl -= dt;
            Act(active, dt);
        }
        if (changed)
            BuffsChanged();
    }

    private void Act(ActiveBuff held, float dt)
    {
        switch (held.Buff)
        {
            case UndyingBuff:
                undying = true;
                break;
            case ModifierBuff { Kind: Modified.HitPoints } modifier:
                MaxHitPoints = MaxHitPoints * modifier.Multiplier + modifier.Modifier;
                break;
            case DealDamageBuff { Damage: var damage }:
                held.Interval -= dt;
                if (held.Interval <= 0f)
                {
                    // After the first interval, the buff deals its damage once a second, credited
                    // to the giver or else to the character itself.
                    held.Interval = 1f;
                    Damage(damage, held.Giver ?? this, Position);
                }
                break;
        }
    }

    /// <summary>Runs one aura's pulse every <see cref="BoostCooldownTime"/>; deflect auras do nothing here.</summary>
    private void Run(ActiveAura active, float dt)
    {
        if (active.Aura is DeflectAura)
            return;
        active.Pulse -= dt;
        if (active.Pulse > 0f)
            return;
        // The pulse catches up in whole BoostCooldownTime steps. A pulse at −0.6 becomes 0.15, but
        // it still gives only one buff.
        active.Pulse += (MathF.Floor(-active.Pulse / BoostCooldownTime) + 1f) * BoostCooldownTime;
        if (active.Aura is BuffAura buff)
            Give(buff);
    }

    /// <summary>Gives a buff aura's buff to the characters it targets within its radius;
    /// self auras to the caster alone.</summary>
    private void Give(BuffAura aura)
    {
        if (aura.Target is AuraTarget.Self)
        {
            // Self auras go to the caster alone, with no radius check.
            AddBuff(aura.Buff, this);
            return;
        }
        if (Manager is not { } arena)
            return;
        foreach (var entity in arena.Query(Position, aura.Radius, false, true))
            if (entity is Character other && !other.IsEthereal && Targets(aura, other))
                other.AddBuff(aura.Buff, this);
    }

    /// <summary>Whether <paramref name="other"/> is what the aura addresses.</summary>
    private bool Targets(BuffAura aura, Character other)
    {
        var self = other == this;
        // Allies share any faction bit with this character's current factions.
        var ally = (other.Factions & Factions) != 0;
        var sameFaction = (other.Factions & aura.TargetFaction) != 0;
        return aura.Target switch
        {
            AuraTarget.All => true,
            AuraTarget.AllButSelf => !self,
            AuraTarget.Enemy => !ally,
            AuraTarget.Friendly => ally,
            AuraTarget.FriendlyButSelf => ally && !self,
            AuraTarget.Type => Typed(aura, other),
            AuraTarget.TypeButSelf => !self && Typed(aura, other),
            AuraTarget.Faction => sameFaction,
            AuraTarget.FactionButSelf => sameFaction && !self,
            _ => false
        };
    }

    private static bool Typed(BuffAura aura, Character other)
    {
        // Template ids match case-insensitively.
        foreach (var type in aura.TargetTypes ?? [])
            if (string.Equals(type, other.Template.Id, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>Folds the running resistance buffs into the defences.</summary>
    private void BuffsChanged()
    {
        var buffs = this.buffs.Select(b => b.Buff).OfType<ResistanceBuff>().Select(r => r.Resistance).ToList();
        // Set to null when no resistance buff runs.
        Defences = Defences with { Buffs = buffs.Count > 0 ? buffs : null };
    }
    #endregion Buffs

    /// <summary>The spell the character is about to cast.</summary>
    public Spell Spell { get; private set; }

    /// <summary>The way the spell is cast. Switching to a cast other than none or weapon
    /// combines the queue into the spell; switching to any cast re-arms it.</summary>
    public CastType CastType
    {
        get => castType;
        set
        {
            if (!Enum.IsDefined(value))
                throw new ArgumentOutOfRangeException(nameof(value), value, "unknown cast type");
            // Switching to Force, Area, Self or Magick turns the queue into the spell. Switching
            // to any new cast re-arms the once-per-charge flag.
            if (value is not CastType.None and not CastType.Weapon && value != castType)
                CombineSpell();
            if (value is not CastType.None && value != castType)
                spent = false;
            castType = value;
        }
    }

    public float SpellPower
    {
        get => spellPower;
        set => spellPower = float.IsFinite(value) ? value
            : throw new ArgumentOutOfRangeException(nameof(SpellPower), value, "must be finite");
    }

    /// <summary>Where weapon hits are measured from: the weapon's tip, or the character.</summary>
    public Vector3 WeaponSource => HeldItem(WeaponSlot) is {} weapon ? weapon.Tip : Position;

    /// <summary>Where spells start from: the staff's tip, or the character.</summary>
    public Vector3 CastSource => SpellSource >= 0 && HeldItem(SpellSource) is {} item ? item.Tip : Position;

    /// <summary>Adds an element to the queue. A wet player conjuring lightning without the
    /// ability, or a greased one conjuring fire, hurts himself instead.</summary>
    public bool Conjure(Elements element)
    {
        if (Dead || State == CharacterStates.Charge)
            return false;
        // The self-hurt uses the element as a self-cast lightning spell at half magnitude, and
        // nothing is queued.
        if (IsPlayer && (element == Elements.Lightning && Statuses.Has(StatusEffects.Wet) && !HasPassiveAbility(PassiveAbility.WetLightning)
            || element == Elements.Fire && Statuses.Has(StatusEffects.Greased)))
        {
            foreach (var damage in SpellDamage.For(Spell.Of(element), SpellType.Lightning, CastType.Self))
                Damage(damage with { Magnitude = damage.Magnitude * 0.5f }, this, Position);
            return false;
        }
        var before = SpellQueue;
        var changes = new List<QueueChange>();
        (SpellQueue, var conjured) = SpellQueue.Conjure(element, false, changes);
        RaiseCue(new ConjureCue(element, changes, !ReferenceEquals(before, SpellQueue)));
        return conjured;
    }

    /// <summary>A cast button pressed.</summary>
    public bool PressCast(CastType cast)
    {
        if (Dead)
            return false;
        switch (cast)
        {
            case CastType.Force or CastType.Area:
                // Force and Area need a staff in the staff hand and no other cast under way.
                if (ItemIn(StaffSlot) is not { WeaponClass: WeaponClass.Staff } || HeldCast != CastType.None || CastType != CastType.None)
                    return false;
                (CastType, HeldCast) = (cast, cast);
                return true;
            case CastType.Self:
                // Nothing queued: use the staff's special ability instead.
                if (SpellQueue.Count is 0)
                {
                    if (State != CharacterStates.Cast && State != CharacterStates.Charge && SpellSource >= 0)
                        UseSpecialAbility(SpellSource);
                    return false;
                }
                if (CastType != CastType.None)
                    return false;
                HeldCast = CastType.Self;
                CastType = CastType.Self;
                // While frozen, flying, pushed or knocked down, the spell is cast at once, because
                // the cast state will not run then.
                if (Statuses.Has(StatusEffects.Frozen) || State == CharacterStates.Flying || State == CharacterStates.Pushed || State == CharacterStates.KnockDown)
                    CastSpell(true);
                return true;
            case CastType.Weapon:
                var hasPayload = ItemIn(WeaponSlot)?.IsSpellCharged ?? false;
                // The weapon button needs either a queue that is not a magick or a spell-charged
                // weapon.
                if ((!(SpellQueue.Count > 0 && SpellQueue.Entries[0].Magick is MagickType.None) && !hasPayload) || CastType != CastType.None)
                    return false;
                HeldCast = CastType.Weapon;
                CastType = CastType.Weapon;
                return true;
            default:
                throw new ArgumentOutOfRangeException(nameof(cast), cast, "not a button");
        }
    }

    /// <summary>A cast button released.</summary>
    public void ReleaseCast(CastType cast)
    {
        if (cast is CastType.Force)
            ChargeUnlocked = true;
        // A held weapon cast stays held until the cast has finished.
        if (HeldCast == cast && (cast != CastType.Weapon || CastType == CastType.None))
            HeldCast = CastType.None;
    }

    /// <summary>Casts the current spell once per charge: a magick, a weapon cast, or the spell's effect.</summary>
    public void CastSpell(bool fromStaff, string? source = null)
    {
        // One cast per charge: spent is re-armed only by a new cast type.
        if (CurrentSpell is not null || spent)
            return;
        spent = true;
        // Elements.All marks a magick.
        if (Spell.Element == Elements.All)
            CastMagick();
        else if (!IsPlayer && CastType == CastType.Weapon)
        {
            CombineSpell();
            Cast(Spell, CastType.Weapon, fromStaff);
            Spell = default;
        }
        else if (IsPlayer && CastType == CastType.Weapon)
        {
            if (ItemIn(WeaponSlot) is not { } held)
                return;
            // A charged weapon with an empty queue fires its stored spell; otherwise the queue is
            // imbued into the weapon.
            if (held.IsSpellCharged && SpellQueue.Count == 0)
                Cast(held.RetrieveSpell(), CastType.Weapon, fromStaff);
            else
                (SpellQueue, held.Imbued) = CastRules.Imbue(SpellQueue, held.Imbued);
        }
        else
        {
            Cast(Spell, CastType, fromStaff);
            // A zero magnitude loosens nothing, but a fire self-cast clears the entanglement.
            if (IsEntangled && CastType == CastType.Self)
                DecreaseEntanglement(0f, Spell.Element);
            Spell = default;
        }
    }

    public void ResetSpell() => Spell = default;

    public void ClearQueue() => SpellQueue = SpellQueue.Cleared();

    /// <summary>Builds the spell out of the queue and empties the queue.</summary>
    private void CombineSpell()
    {
        var spell = SpellQueue.Combine();
        var queue = SpellQueue.Cleared();
        Spell = spell;
        SpellQueue = queue;
    }

    /// <summary>Starts the effect behind a cast, if the spell has one.</summary>
    private void Cast(Spell spell, CastType cast, bool fromStaff)
    {
        if (cast is CastType.Force or CastType.Area or CastType.Self or CastType.Weapon
            && SpellEffects.For(SpellTypes.Of(spell.Element)) is {} effect)
        {
            CurrentSpell = effect;
            effect.Start(this, spell, cast, fromStaff);
        }
    }

    /// <summary>Updates the current spell and lets go of a finished weapon spell.</summary>
    private void UpdateCasting(float dt)
    {
        if (CurrentSpell is {} effect)
        {
            // A finished weapon spell is dropped once it is inactive and the character is out of
            // the cast state.
            if (!effect.Update(this, dt, out var turnRate) && effect.CastType == CastType.Weapon
                && !effect.IsActive && State != CharacterStates.Cast)
                CurrentSpell = null;
            // The effect sets the turning rate; while charging, the slower rate is kept.
            castTurn = turnRate;
        }
        else if (State != CharacterStates.Charge)
            castTurn = 1f;
        // A player's self or weapon button is let go once nothing is being cast any more.
        if (IsPlayer && CurrentSpell is null && CastType is CastType.None && HeldCast is CastType.Self or CastType.Weapon)
            HeldCast = CastType.None;
    }

    /// <summary>Slows turning while charging.</summary>
    internal void SlowForCharge() => castTurn = 0.125f;

    /// <summary>Ends a spell in progress.</summary>
    internal void StopSpell()
    {
        if (CurrentSpell is {} effect)
        {
            effect.Stop(this);
            CurrentSpell = null;
        }
    }

    #region movement

    /// <summary>Sets the direction the character moves in; without <paramref name="walk"/> it
    /// only turns toward the wish, while that is far enough, and not while panicking or feared.</summary>
    public void Steer(Vector3 toward, bool walk)
    {
        if (IsInEvent || !float.IsFinite(toward.X + toward.Y + toward.Z))
            return;
        // Movement is horizontal only.
        toward.Y = 0;
        var distance2 = toward.LengthSquared();
        // A tiny wish stops the character and keeps its facing, unless it is panicking or feared.
        if (distance2 < 1E-06f && !IsPanicking && !IsFeared)
        {
            Body.Movement = Vector3.Zero;
            Body.WantedDirection = Body.Facing;
            return;
        }
        var direction = distance2 > 1e-6f ? toward / MathF.Sqrt(distance2) : toward;
        if (!walk)
        {
            // Setting the movement makes its direction the wanted one, which the stop below keeps.
            if (!IsPanicking && !IsFeared && distance2 > ZapTime)
                Body.Movement = direction;
            direction = Vector3.Zero;
        }
        // While panicking or feared, the movement is left unchanged.
        if (!IsFeared && !IsPanicking)
            Body.Movement = direction;
    }

    /// <summary>Sets the movement directly, at most unit length.</summary>
    public void Drive(Vector3 way)
    {
        if (IsInEvent || !float.IsFinite(way.X + way.Y + way.Z))
            return;
        way.Y = 0f;
        if (way.LengthSquared() < 1e-6f && !IsPanicking && !IsFeared)
        {
            Body.Movement = Vector3.Zero;
            Body.WantedDirection = Body.Facing;
            return;
        }
        // Longer wishes are clamped to unit length; panic or fear leaves the movement unchanged.
        if (!IsFeared && !IsPanicking)
            Body.Movement = way.LengthSquared() > 1f ? Vector3.Normalize(way) : way;
    }
    #endregion

    #region wield

    /// <summary>Whether the held weapon is a firearm.</summary>
    public bool IsWieldingGun => HeldItem(WeaponSlot) is { } weapon
        && Guns.IsGun(weapon.WeaponClass);

    /// <summary>The attack button: casts a queued spell or a charged weapon through the weapon,
    /// otherwise swings.</summary>
    public void Attack(bool weaponCast = true)
    {
        if (Dead || CurrentSpell is not null || State == CharacterStates.Cast || State == CharacterStates.Charge
            || ItemIn(WeaponSlot) is { Cooldown: > 0f })
            return;
        // A queued spell or a charged weapon is cast through the weapon instead of swinging.
        if (SpellQueue.Count > 0 && SpellQueue.Entries[0].Magick is MagickType.None
            || (ItemIn(WeaponSlot)?.IsSpellCharged ?? false))
        {
            if (weaponCast)
                PressCast(CastType.Weapon);
            return;
        }
        // A swing in progress can be queued again only in its last 0.1 s.
        if (Attacking && Animator?.Clock is { Clip: { } played } clip && clip.Time <= played.Duration - ZapTime)
            return;
        // A heavy weapon alternates its two attacks.
        string animation;
        if (ItemIn(WeaponSlot) is { WeaponClass: WeaponClass.Heavy })
        {
            // A heavy weapon waits for its swing to end, then alternates its two attacks.
            if (Attacking)
                return;
            animation = heavyReload ? "attack_melee1" : "attack_melee0";
            heavyReload = !heavyReload;
        }
        else animation = NextRandom() < 0.5 ? "attack_melee1" : "attack_melee0";
        PlayAttack(animation, IsWieldingGun);
    }

    /// <summary>The attack button released.</summary>
    public void ReleaseAttack()
    {
        ReleaseCast(CastType.Weapon);
        if (IsWieldingGun)
            NextAttackAnimation = null;
    }
    #endregion

    /// <summary>The skeleton, when there is one.</summary>
    public Skeleton? Skeleton => skeleton;

    /// <summary>Each bone's skinning matrix from the last update.</summary>
    public ReadOnlySpan<Matrix4x4> BoneTransforms => skinned;

    /// <summary>The character's world frame: facing, position raised by the height offset, and the model scale.</summary>
    public Matrix4x4 RootMatrix()
    {
        var forward = Body.Facing;
        forward.Y = 0f;
        // A facing with no horizontal part falls back to -Z.
        forward = forward.LengthSquared() > float.Epsilon ? Vector3.Normalize(forward) : -Vector3.UnitZ;
        // The rows are right, up, back and position, so the frame's -Z points along the facing.
        // Scale comes first so that it acts in model space.
        var right = Vector3.Cross(forward, Vector3.UnitY);
        var frame = new Matrix4x4(
            right.X, right.Y, right.Z, 0f,
            0f, 1f, 0f, 0f,
            -forward.X, -forward.Y, -forward.Z, 0f,
            Position.X, Position.Y + Body.HeightOffset, Position.Z, 1f);
        return Matrix4x4.CreateScale(Template.ModelScale) * frame;
    }

    /// <summary>The world matrix of a bone; the root without a skeleton.</summary>
    public Matrix4x4 BoneWorld(int bone)
    {
        if (skeleton is null)
            return root;
        ArgumentOutOfRangeException.ThrowIfNegative(bone);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(bone, skeleton.Bones.Count);
        return placed[bone];
    }

    /// <summary>The mouth bone's frame, or one at the character's position and facing.</summary>
    public Matrix4x4 MouthFrame =>
        skeleton?.IndexOf("Mouth") is { } mouth && mouth >= 0
            ? Matrix4x4.CreateRotationY(MathF.PI) * BoneWorld(mouth)
            : Matrix4x4.CreateWorld(Position, Body.Facing.LengthSquared() > 1e-12f ? Body.Facing : -Vector3.UnitZ, Vector3.UnitY);

    /// <summary>Whether the skeleton has the bone; always true without a skeleton.</summary>
    public bool HasBone(string bone) => skeleton is null || skeleton.IndexOf(bone) >= 0;

    /// <summary>The bone index and the item's offset from it for a hand.</summary>
    private (int Index, Matrix4x4 Attach) AttachPoint(string bone, Vector3 rotation)
    {
        if (skeleton is null)
            return (-1, Matrix4x4.Identity);
        var index = skeleton.IndexOf(bone);
        if (index < 0)
            throw new ArgumentException($"{Template.Id} has no bone {bone} to hold an item", nameof(bone));
        // The inverse bind pose must be invertible to find where the bone sits.
        if (!Matrix4x4.Invert(skeleton.Bones[index].InverseBindPose, out var bind))
            throw new ArgumentException($"{Template.Id}: bone {bone} has no bind pose to hold an item by", nameof(bone));
        // The root already carries the model scale; this cancels it so items keep their own size.
        var unscale = Matrix4x4.CreateScale(1f / Template.ModelScale);
        var grip = Matrix4x4.CreateRotationX(rotation.X) * Matrix4x4.CreateRotationY(rotation.Y + MathF.PI)
            * Matrix4x4.CreateRotationX(rotation.Z);
        return (index, unscale * grip * bind);
    }

    /// <summary>Samples the animation into the bone poses and places them from the root.</summary>
    internal void UpdatePose()
    {
        if (skeleton is null || Animator is null)
            return;
        skeleton.Sample(Animator.Clock, poses);
        skeleton.Place(poses, root, placed, skinned);
    }

    /// <summary>Places each held item on its bone.</summary>
    private void PlaceItems()
    {
        foreach (var slot in equipment)
        {
            var held = slot.Item;
            if (held is { IsAttached: true })
                held.Place(slot.Bone >= 0 ? slot.Attach * skinned[slot.Bone] : root);
        }
    }

    /// <summary>The script trigger fired when the character dies, 0 for none.</summary>
    public int OnDeathTrigger { get; set; }

    /// <summary>The script trigger fired when the character takes damage, 0 for none.</summary>
    public int OnDamageTrigger { get; set; }

    public int Dialog { get; set; }

    /// <summary>Sets health to a share of <see cref="MaxHitPoints"/>.</summary>
    public void SetHealth(float share)
    {
        if (!float.IsFinite(share))
            throw new ArgumentOutOfRangeException(nameof(share), share, "must be finite");
        HitPoints = MaxHitPoints * share;
    }

    /// <summary>Rises with the given clip.</summary>
    public void RiseWith(string clip)
    {
        ArgumentException.ThrowIfNullOrEmpty(clip);
        SpawnAnimation = clip;
        if (State is not null)
            ChangeState(CharacterStates.Ressurection);
    }

    /// <summary>Runs scripted event sequences; empty ones return the character to idle.</summary>
    public void PlayEvents(IReadOnlyList<AiEvent>? events)
    {
        ignoresTriggers = false;
        if (events is not {Count: > 0})
        {
            scriptedMind = null;
            Body.Movement = Vector3.Zero;
            if (State is not null)
                ChangeState(CharacterStates.Idle);
            GoToAnimation("idle", 0.05f);
            return;
        }
        scriptedMind ??= new(this, AiProfile.None);
        scriptedMind.DropToIdle();
        scriptedMind.SetOrder(Order.Idle, ReactTo.None, Order.None, 0, -1, 0, events);
    }

    /// <summary>Whether scripted events are running.</summary>
    public bool IsInEvent => !IsDead && scriptedMind?.HasPendingEvents is true;
    public bool IgnoresTriggers { get => ignoresTriggers && IsInEvent; set => ignoresTriggers = value; }

    private void RunScriptedEvents(float dt)
    {
        if (IsDead)
        {
            scriptedMind = null;
        }
        else if (scriptedMind is { HasPendingEvents: true })
        {
            scriptedMind.RunScript(dt);
        }
    }

    protected internal override IEnumerable<PhysicsBody> Bodies => [Body.Body];

    /// <summary>A fresh character of the same template and owner at <paramref name="position"/>.</summary>
    public Character Successor(Vector3 position, int players = 1) =>
        new(Template, world, position, players, null, Animator?.Animations)
        {
            IsPlayer = IsPlayer,
            Player = Player,
            RemoveAfterDeath = RemoveAfterDeath,
            UniqueId = UniqueId
        };

    protected internal override void OnWithdrawn()
    {
        StopSpell();
        ReleaseAttachedCharacter();
        ReleaseFromGripper();
    }

    private void RaiseScriptTrigger(int trigger)
    {
        if (trigger != 0)
            Manager?.RaiseScriptTrigger(this, trigger);
    }

    /// <summary>Puts a shield spell on the character. A plain shield toggles a bubble off; an
    /// ice or earth shield is armour, and ice armour blasts around the character.</summary>
    public void AddSelfShield(Spell spell)
    {
        // Any self-cast auras go first.
        ClearSelfCastAuras();
        // Without earth or ice, a second plain shield removes the bubble instead of renewing it.
        if (spell.Earth == 0f && spell.Ice == 0f)
        {
            var hadBubble = SelfShield is { IsActive: true, IsBubble: true };
            RemoveSelfShield();
            if (!hadBubble)
            {
                SelfShield = new Spells.Effects.SelfShield(spell);
                RaiseCue(new SoundCue("spell_shield_self", AudibleRegion.PlayingArea, Position, Body.Facing));
            }
            return;
        }
        RemoveSelfShield();
        SelfShield = new Spells.Effects.SelfShield(spell);
        if (spell.Ice > 0f)
            RaiseCue(new SoundCue("spell_shield_self_ice", AudibleRegion.PlayingArea, Position, Body.Facing));
        if (spell.Earth > 0f)
            RaiseCue(new SoundCue("spell_shield_self_earth", AudibleRegion.PlayingArea, Position, Body.Facing));
        SyncShieldMass();
        if (spell.Ice > 0f && Manager is { } arena)
        {
            // The ice armour blast's magnitude is at least 1.
            var damage = new DamageEntry(AttackProperties.Damage | AttackProperties.Piercing, Elements.Earth, 275f,
                MathF.Max(1f, spell.Ice + spell.Earth));
            Blasts.Arc(arena, this, this, Position, -Vector3.UnitZ, IceArmourReach, MathF.PI, [damage]);
        }
    }

    public void RemoveSelfShield()
    {
        SelfShield = null;
        SyncShieldMass();
    }

    /// <summary>Armour makes the body heavy; otherwise it has the template's mass.</summary>
    private void SyncShieldMass()
    {
        // Armour gives the body a fixed mass of 1001; otherwise the body has the template's mass.
        var mass = SelfShield is Spells.Effects.SelfShield { IsArmour: true } ? 1001f : Template.Mass;
        if (Body.Body.Mass != mass && !world.IsDisposed && !world.IsStepping)
            Body.Body.SetMass(mass);
    }

    public void AddSelfCastAura(Aura aura) => auras.Add(new ActiveAura(aura) { SelfCasted = true });

    public void ClearSelfCastAuras() => auras.RemoveAll(a => a.SelfCasted);

    public CharacterAnimator? Animator { get; }

    /// <summary>The action state the character is in.</summary>
    public CharacterState? State { get; private set; }

    /// <summary>The state before the current one.</summary>
    public CharacterState? PreviousState { get; private set; }

    public string? CurrentAnimation => Animator?.Current;

    public float AnimationSpeed
    {
        get => Animator?.Clock.Speed ?? 1f;
        private set
        {
            if (Animator is not null)
                Animator.Clock.Speed = value;
        }
    }

    public bool Attacking { get; set; }
    public string? NextAttackAnimation { get; set; }
    public bool AllowAttackRotate { get; set; }
    public bool Dashing { get; set; }
    public string? NextDashAnimation { get; set; }
    public bool IsBlocking { get; set; }
    public bool IsAlerted { get; set; }
    public AlertMode Alert { get; set; }
    public bool IsAggressive { get; set; }
    public string? SpecialIdleAnimation { get; set; }
    public bool IsBusy { get; set; }
    public string? SpawnAnimation { get; set; }

    public float ZapTimer => zapTimer;

    /// <summary>Whether a dead character is waiting to rise again.</summary>
    public bool IsReviving => !float.IsNaN(undieTimer);

    /// <summary>The body's speed as a share of its top speed.</summary>
    public float NormalizedSpeed => Body.MaxSpeed > 0f ? Body.Body.Velocity.Length() / Body.MaxSpeed : 0f;

    public void GoToAnimation(string name, float blendTime) => Animator?.GoTo(name, blendTime);

    public void ForceAnimation(string name) => Animator?.Force(name);

    public bool HasAnimation(string name) => Animator?.Has(name) ?? false;

    public bool IsPlaying(string name) => string.Equals(CurrentAnimation, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>Switches the action state: leaves the current one, enters the new one. While
    /// dead only the dead and resurrection states are entered.</summary>
    public void ChangeState(CharacterState? next)
    {
        // Without an animator there is no state, and nothing changes.
        if (next is null || ReferenceEquals(next, State) || State is null
            || Dead && next != CharacterStates.Dead && next != CharacterStates.Ressurection)
            return;
        State.Exit(this);
        (PreviousState, State) = (State, next);
        next.Enter(this);
    }

    /// <summary>Marks the character busy and puts it in the busy state.</summary>
    public void BeBusy()
    {
        IsBusy = true;
        ChangeState(CharacterStates.Busy);
    }

    internal double NextRandom() => random.NextDouble();

    /// <summary>Advances the animation, except for a finished corpse that is due for removal.</summary>
    private void Animate(float dt)
    {
        if (Animator is null)
            return;
        // A finished corpse that is due for removal stops animating, unless a cross-fade is still
        // running.
        if (!(Dead && corpseTimer <= CorpseRemoval && Animator.HasFinished && !Animator.Clock.IsCrossFading))
            Animator.Update(dt);
        // Reset after the clip advances. Zap, walking speed, cold and freezing scale it later in
        // the step, and the result drives the next step's advance.
        AnimationSpeed = 1f;
    }

    /// <summary>Scales the animation with the walking speed while moving, else with the cold.</summary>
    private void ScaleAnimation()
    {
        if (Animator is null)
            return;
        if (State == CharacterStates.Move)
        {
            var flat = Body.Body.Velocity;
            flat.Y = 0f;
            // Walking at half the top speed plays the cycle at half speed.
            AnimationSpeed *= Body.MaxSpeed > 0f ? flat.Length() / Body.MaxSpeed : 1f;
            return;
        }
        AnimationSpeed *= Statuses.ColdSlowdown;
    }

    /// <summary>The statuses a resistance to each element scales.</summary>
    private static readonly (Elements, StatusEffects)[] Scaled =
    [
        (Elements.Water, StatusEffects.Wet),
        (Elements.Cold, StatusEffects.Cold),
        (Elements.Fire, StatusEffects.Burning),
        (Elements.Life, StatusEffects.Healing),
        (Elements.Steam, StatusEffects.Steamed),
        (Elements.Poison, StatusEffects.Poisoned)
    ];
}
