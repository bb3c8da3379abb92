using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using TelreLin.Gameplay.AI.Fuzzy;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Navigation;

namespace TelreLin.Gameplay.AI;

/// <summary>
/// The NPC intelligence attached to one character: orders, target selection, states, and
/// ability updates.
/// </summary>
public sealed class Agent
{
    /// <summary>Scan radius for nearby target candidates.</summary>
    public const float SearchRadius = 40f;

    /// <summary>Ranked target list size — the four best candidates only.</summary>
    public const int Ranked = 4;

    /// <summary>Upper bound on a grudge.</summary>
    public const float MaxGrudge = 500f;

    /// <summary>Grudge lost per second.</summary>
    public const float GrudgeDecay = 25f;

    /// <summary>No avoidance vector ever exceeds this length.</summary>
    public const float MaxAvoidance = 100000f;

    /// <summary>Radius scanned for obstacles to steer around.</summary>
    public const float AvoidanceRadius = 12f;

    public const float FleeAvoidance = 20f;

    /// <summary>
    /// Two sorted windows of Ranked slots. Slots 0..3 hold hostile characters and 4..7 everything
    /// else, each in descending score order.
    /// </summary>
    readonly (Entity? Target, float Score, NpcAbility? Ability)[] ranked = new (Entity?, float, NpcAbility?)[Ranked * 2];
    readonly List<(Character Attacker, float Grudge)> grudges = [];
    readonly List<(Entity Target, float Age)> targets = [];
    readonly float[] cooldowns;
    readonly List<(IAiState State, float Since)> states = [];
    readonly List<PathNode> path = [];

    float sinceUpdate;
    float? alertRadius;
    float blockTimer;

    public Agent(Character owner, AiProfile profile)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(profile);
        (this.Owner, this.Profile) = (owner, profile);
        // An ability's Index is its position in the profile, which is its slot in cooldowns.
        this.Abilities = [.. profile.Abilities.Select((template, index) => NpcAbility.For(template, index))];
        this.cooldowns = new float[this.Abilities.Count];
        // Idle is the permanent bottom of the state stack.
        this.states.Add((AiStates.Idle, 0f));
        this.WanderAngle = (float)owner.NextRandom() * MathF.Tau;
    }

    /// <summary>The character this intelligence controls.</summary>
    public Character Owner { get; }

    void Fade(float dt)
    {
        // Runs backwards so RemoveAt does not skip the next entry.
        for (int i = grudges.Count - 1; i >= 0; i--)
        {
            (Character attacker, float grudge) = grudges[i];
            // The grudge is capped at MaxGrudge only here, after Add has raised it. Example: 30
            // with dt of 2 falls to −20 and is removed. Exactly zero is kept.
            grudge = MathF.Min(grudge - GrudgeDecay * dt, MaxGrudge);
            if (grudge < 0f)
                grudges.RemoveAt(i);
            else
            {
                PassiveAbility? passive = attacker.IsPlayer ? attacker.HeldItem(1)?.Template.PassiveAbility : null;
                // && binds tighter than ||. ReduceAggro always calms, while ZombieDeterrent calms
                // only when the owner has every Undead bit.
                bool calmed = passive is PassiveAbility.ReduceAggro
                              || passive is PassiveAbility.ZombieDeterrent
                              && (Owner.Factions & Factions.Undead) == Factions.Undead;
                // The halving repeats on every call while the item stays held.
                grudges[i] = (attacker, calmed ? grudge * 0.5f : grudge);
            }
        }
    }

    /// <summary>
    /// Records an attack on this NPC and, for player attackers, passes the grudge on to
    /// nearby allies of the same faction.
    /// </summary>
    public void Grudge(Character attacker, float amount)
    {
        ArgumentNullException.ThrowIfNull(attacker);
        // Allied attackers add nothing. The entry is dropped when the new total is not above
        // float.Epsilon, which also catches NaN and negative amounts that cancel a grudge.
        if (!(Add(attacker, (attacker.Factions & Owner.Factions) == 0 ? amount : 0f) > float.Epsilon))
        {
            grudges.RemoveAll(g => ReferenceEquals(g.Attacker, attacker));
            return;
        }

        // Only player attacks spread, and only while the owner is in a world.
        if (!attacker.IsPlayer || Owner.Manager is not { } world)
            return;

        foreach (Character ally in world.Query(Owner.Position, AlertRadius).OfType<Character>())
        {
            // Recipients are non-player characters with a mind that share at least one faction
            // with the owner.
            if (ReferenceEquals(ally, Owner) || ally.IsPlayer || ally.Mind is not { } mind || (Owner.Factions & ally.Factions) == 0)
                continue;
            // An ally that shares a faction with the attacker receives nothing.
            float grudge = (attacker.Factions & ally.Factions) != 0 ? 0f : amount;
            if (grudge > float.Epsilon)
                mind.Add(attacker, grudge);
        }
    }

    float Add(Character attacker, float amount)
    {
        // Keeps one entry per attacker by reference. The total is not capped here.
        int index = grudges.FindIndex(g => ReferenceEquals(g.Attacker, attacker));
        float total = (index >= 0 ? grudges[index].Grudge : 0f) + amount;
        if (index >= 0)
            grudges[index] = (attacker, total);
        else
            grudges.Add((attacker, total));
        return total;
    }

    /// <summary>
    /// Picks the best target and ability among the nearby candidates and this NPC itself.
    /// Returns the best score.
    /// </summary>
    public float ChooseTarget(
        [NotNullWhen(true)] out Entity? target,
        [NotNullWhen(true)] out NpcAbility? ability)
    {
        // Every slot starts empty at float.MinValue, so any real score displaces it.
        Array.Fill(ranked, (null, float.MinValue, null));

        IEnumerable<Entity> candidates = this.Candidates();
        foreach (Entity entity in candidates)
        {
            Character? character = entity as Character;
            if (!entity.IsDamageable || entity.IsDead || ReferenceEquals(entity, this.Owner))
                continue;
            // Entities that are not characters are considered only as the priority target, and
            // they rank in the non-hostile window.
            if (!ReferenceEquals(entity, this.PriorityTarget) && character == null)
                continue;
            if (character is { IsInvisible: true } && !this.Owner.Template.CanSeeInvisible)
                continue;

            // The priority bonus is added before the aggro multiplier, so it is scaled with the
            // rest.
            float score = ReferenceEquals(entity, this.PriorityTarget) ? 1f : 0f;
            score += FuzzyMath.Anger(this.GrudgeAgainst(entity)) * this.Profile.AngerWeight;
            // Full health adds nothing, and non-characters always count as full health.
            score += (1f - Health(entity)) * this.Profile.HealthWeight;
            score += FuzzyMath.DistanceExponential(Vector3.Distance(this.Owner.Position, entity.Position), this.AlertRadius) * this.Profile.DistanceWeight;
            score *= character?.AggroMultiplier ?? 1f;

            bool hostile = character is { } && (character.Factions & this.Owner.Factions) == 0;
            Rank(this.ranked, hostile ? 0 : Ranked, entity, score);
        }

        for (int i = 0; i < this.ranked.Length; i++)
        {
            Entity? entity = this.ranked[i].Target;
            if (entity == null)
                continue;

            FuzzyArguments args = new(this.Owner, entity, this.AlertRadius);
            // With no fitting ability ChooseAbility returns float.MinValue, and adding a normal
            // score leaves float.MinValue. Such a slot never beats the initial best below, so a
            // target is not returned without an ability.
            this.ranked[i].Score += this.ChooseAbility(in args, out this.ranked[i].Ability);
        }

        target = null;
        ability = null;
        float best = float.MinValue;

        // The strict comparison keeps the first of equal scores. Hostile slots come first, so a
        // hostile target wins a tie.
        foreach ((Entity? entity, float score, NpcAbility? npcAbility) in this.ranked)
        {
            if (score > best)
            {
                target = entity;
                ability = npcAbility;
                best = score;
            }
        }

        FuzzyArguments arguments = FuzzyArguments.OnSelf(this.Owner, this.AlertRadius);
        float selfScore = this.ChooseAbility(in arguments, out NpcAbility? selfAbility);

        // The NPC picks itself only when its own best ability strictly beats every target.
        if (selfScore > best)
        {
            target = this.Owner;
            ability = selfAbility;
            best = selfScore;
        }

        // A recovery is not remembered, so a later recovery still refers to the original spell.
        // Any other result, including none, replaces or clears it.
        if (ability is not SpellRecovery)
            this.LastSpellAbility = ability as CastSpellBehaviour;

        return best;
    }

    internal CastSpellBehaviour? LastSpellAbility { get; private set; }

    IEnumerable<Entity> Candidates()
    {
        // Every player avatar and the priority target are added regardless of distance. Contains
        // keeps each entity once.
        List<Entity> found = new(this.Owner.Manager?.Query(this.Owner.Position, SearchRadius) ?? []);
        foreach (Player player in this.Owner.Manager?.Session?.Players ?? [])
        {
            Character? avatar = player.Avatar;
            if (avatar is not null && !found.Contains(avatar))
                found.Add(avatar);
        }

        Entity? priority = this.PriorityTarget;
        if (priority is not null && !found.Contains(priority))
            found.Add(priority);
        return found;
    }

    /// <summary>
    /// Inserts into the descending window that starts at from. Lower entries shift down one and the
    /// last falls off. An equal score goes below the existing entry, and a candidate no better than
    /// all four is dropped. Example: [5, 3, 1, empty] with 2 becomes [5, 3, 2, 1].
    /// </summary>
    static void Rank((Entity? Target, float Score, NpcAbility? Ability)[] ranked, int from, Entity candidate, float score)
    {
        for (int i = from; i < from + Ranked; i++)
        {
            if (score <= ranked[i].Score)
                continue;

            // The count stops at the window's end, so nothing spills into the other half. At the
            // last slot it copies nothing.
            Array.Copy(ranked, i, ranked, i + 1, from + Ranked - 1 - i);
            ranked[i] = (candidate, score, null);
            break;
        }
    }

    static float Health(Entity entity)
        => entity is Character character ? character.HitPoints / character.MaxHitPoints : 1f;

    /// <summary>Picks the ability with the highest desirability for one candidate.</summary>
    public float ChooseAbility(in FuzzyArguments args, [NotNullWhen(true)] out NpcAbility? ability)
    {
        float best = float.MinValue;
        ability = null;
        Character? character = args.Target as Character;

        foreach (NpcAbility candidate in this.Abilities)
        {
            // Cooldowns keep counting below zero in Pass, so any value at or below zero means
            // ready.
            if (this.cooldowns[candidate.Index] > 0f || !this.Suits(candidate.Template.Target, args.Target, character))
                continue;

            // While spells are queued, only a cast that matches the queue may be chosen.
            if (this.Owner.SpellQueue.Count > 0 && (candidate is not CastSpellBehaviour cast || !cast.Matches(this.Owner.SpellQueue)))
                continue;

            float score = candidate.Desirability(this, in args);
            if (candidate.Index == this.PriorityAbility && ReferenceEquals(args.Target, this.PriorityTarget))
                score += 0.5f;

            // Only strictly positive scores count, and the negated form also rejects NaN.
            if (!(score > 0f && score > best))
                continue;

            best = score;
            ability = candidate;
        }

        // Recovery: no ability fits while a spell is still queued, so the last
        // enemy-targeted spell is finished on a non-friendly target.
        if (ability == null && this.Owner.SpellQueue.Count > 0 && LastSpellAbility is { } last
            && NextAbility is not SpellRecovery && last.Template.Target == AbilityTarget.Enemy
            && (character == null || (character.Factions & this.Owner.Factions) == 0))
        {
            ability = new SpellRecovery(last, this.Owner.SpellQueue);
            // A tiny positive score: the recovery is picked only because nothing else fits, and it
            // adds practically nothing to a target's rank.
            best = 2f * float.Epsilon;
        }

        return best;
    }

    /// <summary>
    /// Friendly never matches the owner. Enemy also accepts non-characters. Any other aim fits
    /// every target.
    /// </summary>
    bool Suits(AbilityTarget aim, Entity target, Character? character) => aim switch
    {
        AbilityTarget.Self => ReferenceEquals(target, this.Owner),
        AbilityTarget.Friendly => !ReferenceEquals(target, this.Owner) && character is { } && (character.Factions & this.Owner.Factions) != 0,
        AbilityTarget.Enemy => character == null || (character.Factions & this.Owner.Factions) == 0,
        _ => true,
    };

    /// <summary>The current order; <see cref="Order.Attack"/> until another is given.</summary>
    public Order Order { get; private set; } = Order.Attack;

    /// <summary>Hard-coded priority ability index, or -1 for none.</summary>
    public int PriorityAbility { get; private set; } = -1;

    /// <summary>Seconds until this NPC may speak another line.</summary>
    public float ChantCooldown { get; internal set; } = 1f;

    /// <summary>Tuning weights for scoring and steering.</summary>
    public AiProfile Profile { get; }

    /// <summary>The attached abilities in script order; their indices match <see cref="Cooldown(int)"/>.</summary>
    public IReadOnlyList<NpcAbility> Abilities { get; }

    /// <summary>Detection radius; the profile's unless set.</summary>
    public float AlertRadius
    {
        // Once set, the override stays, because the setter cannot clear it.
        get => alertRadius ?? this.Profile.AlertRadius;
        set => alertRadius = value;
    }

    /// <summary>What stirs this NPC out of a guard or idle order.</summary>
    public ReactTo ReactsTo { get; private set; }

    /// <summary>The order adopted when provoked; <see cref="Order.None"/> keeps the current one.</summary>
    public Order ReactionOrder { get; private set; }

    /// <summary>The trigger fired when provoked; 0 for none.</summary>
    public int ReactionTrigger { get; private set; }

    /// <summary>Raised when this NPC fires a trigger.</summary>
    public event Action<Agent, int>? Triggered;

    /// <summary>Alert level; raised when hostiles are sighted.</summary>
    public AlertMode AlertMode { get; internal set; }

    /// <summary>Pre-assigned priority target id, or 0.</summary>
    public int PriorityTargetId { get; private set; }

    /// <summary>The priority target entity, resolved by id.</summary>
    public Entity? PriorityTarget
        => this.PriorityTargetId != 0 ? this.Owner.Manager?.FindByUniqueId(this.PriorityTargetId) : null;

    /// <summary>Heading of the wander component, in radians.</summary>
    public float WanderAngle { get; internal set; }

    /// <summary>The most recently selected target; <see langword="null"/> when there is none.</summary>
    public Entity? CurrentTarget => this.targets.Count > 0 ? this.targets[^1].Target : null;
    /// <summary>Seconds since the current target was acquired.</summary>
    public float TargetAge => this.targets.Count > 0 ? this.targets[^1].Age : 0f;
    /// <summary>Ability to run next.</summary>
    public NpcAbility? NextAbility { get; internal set; }
    /// <summary>Ability currently occupying this NPC; <see langword="null"/> when idle.</summary>
    public NpcAbility? BusyAbility { get; internal set; }

    /// <summary>The active state, the top of the stack.</summary>
    public IAiState State => this.states[^1].State;
    /// <summary>Seconds since the active state was entered.</summary>
    public float StateAge => this.states[^1].Since;

    /// <summary>Seconds until <paramref name="ability"/> is available again.</summary>
    public float Cooldown(int ability) => this.cooldowns[ability];

    internal void StartCooldown(NpcAbility ability)
        => this.cooldowns[ability.Index] = ability.Template.Cooldown;

    /// <summary>Grudge held against a specific attacker.</summary>
    public float GrudgeAgainst(Entity attacker)
    {
        foreach ((Character source, float grudge) in this.grudges)
            if (ReferenceEquals(source, attacker))
                return grudge;
        return 0f;
    }

    /// <summary>Every attacker this NPC bears a grudge against.</summary>
    public IEnumerable<(Character Attacker, float Grudge)> Grudges => this.grudges;

    /// <summary>Raises the owner's block for one second.</summary>
    internal void Block()
    {
        this.Owner.IsBlocking = true;
        this.blockTimer = 1f;
    }

    /// <summary>
    /// Given a specific ability, this clears only if that ability is still the busy one, so a stale
    /// completion cannot free a newer ability.
    /// </summary>
    internal void Done(NpcAbility? only = null)
    {
        if (only == null || ReferenceEquals(this.BusyAbility, only))
            this.BusyAbility = null;
    }

    /// <summary>
    /// Time accumulates here and Think consumes it as one step. The timers are not floored, so they
    /// run negative.
    /// </summary>
    internal void Pass(float dt)
    {
        this.sinceUpdate += dt;
        this.ChantCooldown -= dt;
        this.blockTimer -= dt;
        if (this.blockTimer <= 0f && this.Owner.IsBlocking)
            this.Owner.IsBlocking = false;

        for (int i = 0; i < this.cooldowns.Length; i++)
            this.cooldowns[i] -= dt;
    }

    internal void Think()
    {
        // Dead or player-controlled owners discard the accumulated time, so it is not released
        // later as one large step.
        if (this.Owner.IsDead || this.Owner.IsPlayer)
        {
            this.sinceUpdate = 0f;
            return;
        }

        float dt = this.sinceUpdate;
        this.Fade(dt);
        this.LeaderAge += dt;

        // Age the targets before the state acts.
        for (int i = 0; i < this.targets.Count; i++)
            this.targets[i] = (this.targets[i].Target, this.targets[i].Age + dt);

        for (int i = 0; i < this.states.Count; i++)
            this.states[i] = (this.states[i].State, this.states[i].Since + dt);

        // This is checked on every Think, so while provoked, the reaction order is reapplied and
        // the trigger fires on each update.
        if (this.Provoked())
            this.React();

        this.State.Execute(this, dt);
        this.NextAbility?.Update(this, dt);

        this.sinceUpdate = 0f;
    }

    /// <summary>Accumulated update time of this NPC.</summary>
    public float LeaderAge { get; internal set; }

    bool Provoked()
    {
        if ((this.ReactsTo & ReactTo.Attack) != 0 && this.grudges.Any(static g => g.Grudge > 0f))
            return true;

        if ((this.ReactsTo & ReactTo.Proximity) == 0 || this.Owner.Manager is not { } world)
            return false;

        bool sighted = false;
        foreach (Character found in world.Query(this.Owner.Position, this.AlertRadius).OfType<Character>())
        {
            if ((this.Owner.Factions & found.Factions) != 0 || found.IsInvisible && !this.Owner.Template.CanSeeInvisible)
                continue;

            sighted = true;
            // Alarm runs once per sighted character, not once per scan.
            this.Alarm();
        }

        return sighted;
    }

    /// <summary>Adopts the reaction order, if any, and fires the reaction trigger.</summary>
    internal void React()
    {
        if (this.ReactionOrder != Order.None)
            this.Order = this.ReactionOrder;
        this.Fire(this.ReactionTrigger);
    }

    /// <summary>Raises the alert mode when the reaction would change the current order, and
    /// hands it on to the character, which plays its alarm.</summary>
    internal void Alarm()
    {
        // Danger is raised only if reacting would actually change the order.
        if (this.ReactionOrder != Order.None && this.ReactionOrder != this.Order)
        {
            this.AlertMode = AlertMode.Danger;
            // The character's AlertMode numbers its members one lower, so it is taken by name.
            (this.Owner.Alert, this.Owner.IsAlerted) = (Enum.Parse<Characters.AlertMode>(this.AlertMode.ToString()), true);
        }
    }

    /// <summary>
    /// Gives this NPC an order, dropping its states to idle unless the order is unchanged,
    /// and replaces its scripted events.
    /// </summary>
    public void SetOrder(Order order, ReactTo reactTo = ReactTo.None,
        Order reaction = Order.None, int priorityTarget = 0, int priorityAbility = -1,
        int reactionTrigger = 0, IReadOnlyList<AiEvent>? events = null)
    {
        // Unwinds to the nearest Idle from the top. The constructor puts Idle at the bottom and
        // PopState never removes it, so the loop ends. Each Attack state popped releases one
        // target.
        if (this.Order != order)
            while (!ReferenceEquals(this.State, AiStates.Idle))
            {
                if (ReferenceEquals(this.State, AiStates.Attack))
                    this.ReleaseTarget();
                this.PopState();
            }

        (this.Order, this.ReactsTo, this.ReactionOrder, this.ReactionTrigger)
            = (order, reactTo, reaction, reactionTrigger);
        // A copy, so reversing a loop in place never alters the caller's list.
        this.Events = events?.ToArray();
        this.EventIndex = 0;
        // The delay is reset only for new events. Without events it is never read.
        if (events != null)
            this.EventDelay = 0f;
        (this.PriorityTargetId, this.PriorityAbility) = (priorityTarget, priorityAbility);
    }

    /// <summary>Scripted events copied from the order, if any.</summary>
    public AiEvent[]? Events { get; private set; }

    /// <summary>Index of the next AI event to execute.</summary>
    public int EventIndex { get; internal set; }

    /// <summary>
    /// Seconds until the next event may start, negative when it starts immediately,
    /// or <see cref="float.NaN"/> when waiting for the preceding animation to finish.
    /// </summary>
    public float EventDelay { get; internal set; }

    /// <summary>True while scripted events remain to run.</summary>
    public bool HasPendingEvents
        => this.Events is { } events && (this.EventIndex < events.Length
                                         || this.EventDelay >= float.Epsilon || float.IsNaN(this.EventDelay));

    /// <summary>Drives the active state this frame, bypassing the update clock.</summary>
    internal void RunScript(float dt)
    {
        for (int i = 0; i < this.states.Count; i++)
            this.states[i] = (this.states[i].State, this.states[i].Since + dt);
        this.State.Execute(this, dt);
    }

    /// <summary>Pushes a state on top of the active one.</summary>
    public void PushState(IAiState state)
    {
        // Re-pushing the active state is ignored, so Exit and Enter do not run.
        if (ReferenceEquals(state, this.State))
            return;
        this.State.Exit(this);
        this.states.Add((state, 0f));
        state.Enter(this);
    }

    /// <summary>Ends the top state and resumes the one beneath it.</summary>
    public void PopState()
    {
        // The bottom state is never popped.
        if (this.states.Count == 1)
            return;
        this.State.Exit(this);
        this.states.RemoveAt(this.states.Count - 1);
        this.State.Enter(this);
    }

    /// <summary>Adopts <paramref name="target"/> with the ability chosen for it.</summary>
    public void AddTarget(Entity target, NpcAbility ability)
    {
        ArgumentNullException.ThrowIfNull(target);
        // The same target is not stacked twice, and its ability is then left unchanged.
        if (ReferenceEquals(target, this.CurrentTarget))
            return;
        this.targets.Add((target, 0f));
        this.NextAbility = ability;
    }

    /// <summary>Replaces the current target, or adds one when there is none.</summary>
    public void ChangeTarget(Entity target, NpcAbility ability)
    {
        // Null is ignored here, whereas AddTarget throws.
        if (target == null)
            return;
        if (this.targets.Count == 0)
        {
            this.AddTarget(target, ability);
            return;
        }

        // Replacing a target resets its age.
        this.targets[^1] = (target, 0f);
        this.NextAbility = ability;
    }

    /// <summary>Drops the last target.</summary>
    public void ReleaseTarget()
    {
        if (this.targets.Count > 0)
            this.targets.RemoveAt(this.targets.Count - 1);
        // The ability is cleared even when older targets remain.
        this.NextAbility = null;
    }

    /// <summary>Desired position set by order states.</summary>
    public Vector3 WayPoint { get; set; }

    internal List<PathNode> Path => this.path;

    /// <summary>Agent this NPC follows, or <see langword="null"/> when leading.</summary>
    public Agent? Leader { get; internal set; }
    /// <summary>True when this NPC leads its group or follows no one.</summary>
    public bool IsLeader => this.Leader == null;

    /// <summary>Movement abilities from the owner's template.</summary>
    public NavMovement MoveAbilities => this.Owner.Template.MoveAbilities;

    /// <summary>Wander speed.</summary>
    public float WanderSpeed { get; set; } = 1f;
    internal float WanderPause { get; set; }
    internal float WanderTimer { get; set; }
    internal bool WanderPaused { get; set; }

    /// <summary>Navigation area containing the current objective.</summary>
    public int TargetArea { get; set; }

    /// <summary>Steering away from enemies' sight, friendlies, enemies, and other dangers.</summary>
    public Vector3 Avoidance()
    {
        if (this.Owner.Manager is not { } world)
            return Vector3.Zero;

        Vector3 sight = Vector3.Zero, friendly = Vector3.Zero, enemy = Vector3.Zero, danger = Vector3.Zero;
        Vector3 here = this.Owner.Position;
        foreach (Entity entity in world.Query(here, AvoidanceRadius))
        {
            if (ReferenceEquals(entity, this.Owner))
                continue;

            if (entity is Character character)
            {
                if (character.IsInvisible)
                    continue;

                Vector3 fromOther = here - character.Position;
                float distance = fromOther.Length();
                if ((character.Factions & this.Owner.Factions) != 0)
                {
                    // Linear falloff: 1 at contact and 0 at AvoidanceRadius. At 3 units the weight
                    // is 0.75, scaled by the other's Danger.
                    if (distance >= 1e-6f)
                        friendly += fromOther / distance * (1f - distance / AvoidanceRadius) * character.Danger;
                }
                else
                {
                    float forward = 1f;
                    if (distance >= 1e-6f)
                    {
                        forward = 1f - distance / AvoidanceRadius;

                        fromOther /= distance;
                        Vector3 facing = character.Body.Facing;
                        // Horizontal perpendicular to the line from the enemy. The sign depends on
                        // which side of the enemy's facing the NPC stands, so the push leads away
                        // from where the enemy looks.
                        Vector3 side = Vector3.Cross(fromOther, new Vector3(0f, Vector3.Cross(fromOther, facing).Y > 0f ? 1f : -1f, 0f));
                        side = side.LengthSquared() > 1e-12f ? Vector3.Normalize(side) : Vector3.Zero;

                        float curve = distance / AvoidanceRadius;
                        // Bump 6.75·c²·(1−c): zero at the enemy's position and at the scan edge,
                        // peaking at 1 when c is 2/3, that is 8 units away with the 12-unit
                        // radius.
                        curve = curve * curve * (1f - curve) * 6.75f;
                        // Zero when the NPC is behind or beside the enemy. The fourth root makes
                        // even a glancing view count: a dot of 0.0625 gives 0.5.
                        float onSight = MathF.Pow(Math.Clamp(Vector3.Dot(fromOther, facing), 0f, 1f), 0.25f);

                        sight += side * onSight * curve;
                    }

                    if (distance >= 1e-6f)
                        enemy += fromOther * forward * character.Danger;
                }
            }
            else
            {
                // Non-characters are flattened to the ground plane and are never skipped for
                // invisibility.
                Vector3 fromOther = here - entity.Position;
                fromOther.Y = 0f;
                float distance = fromOther.Length();
                float forward = 1f - distance / AvoidanceRadius;
                fromOther = distance > 1e-6f ? fromOther / distance : Vector3.Zero;
                danger += fromOther * forward * entity.Danger;
            }
        }

        Vector3 raw = sight * this.Profile.SightAvoidance + friendly * this.Profile.FriendlyAvoidance + enemy * this.Profile.EnemyAvoidance + danger * this.Profile.DangerAvoidance;
        float length = raw.Length();
        // An infinite length yields no avoidance at all.
        if (float.IsInfinity(length))
            return Vector3.Zero;
        // Scales down to exactly MaxAvoidance, keeping the direction.
        return length > MaxAvoidance ? raw / (length / MaxAvoidance) : raw;
    }

    /// <summary>The waypoint, offset by the current target's position when there is one.</summary>
    internal Vector3 Goal => this.CurrentTarget is { } target ? this.WayPoint + target.Position : this.WayPoint;

    /// <summary>
    /// Desired move within the group: a blend of the leader's facing, separation from and
    /// cohesion with up to eight random members, and a wandering heading, snapped to the
    /// navigation mesh.
    /// </summary>
    internal Vector3 FollowGroup(float dt, IReadOnlyList<Character> group)
    {
        Vector3 owner = this.Owner.Position;
        // Requires a leader, so this must not run while IsLeader.
        Vector3 leader = this.Leader!.Owner.Body.Facing * this.Profile.GroupAlignment;

        Vector3 separation = Vector3.Zero, cohesion = Vector3.Zero;
        List<int> sample = [];
        // Samples at most as many members as exist, so the distinct-index loop can finish. An
        // empty group samples nothing.
        int wanted = Math.Min(group.Count, 8);
        while (sample.Count < wanted)
        {
            int index = (int)(this.Owner.NextRandom() * group.Count);
            if (!sample.Contains(index))
                sample.Add(index);
        }

        foreach (int index in sample)
        {
            Vector3 towards = group[index].Position - owner;
            float distance = towards.Length();
            // Skips members at the NPC's own position, including the NPC itself if listed.
            if (distance < 1e-6f)
                continue;

            // Equals GroupSeparation times the unit vector away from the member, so the push is
            // the same at any distance. Cohesion grows with the full offset.
            separation += towards * (this.Profile.GroupSeparation / -distance);
            cohesion += towards * this.Profile.GroupCohesion;
        }

        // A random walk of up to ±15 radians per second, wrapped to keep the angle bounded.
        this.WanderAngle = WrapAngle(this.WanderAngle + ((float)this.Owner.NextRandom() - 0.5f) * 30f * dt);
        // The 1.25 weight on facing keeps the wander mostly forward.
        Vector3 wander = Vector3.Normalize(this.Owner.Body.Facing * 1.25f
                                           + new Vector3(MathF.Cos(this.WanderAngle), 0f, MathF.Sin(this.WanderAngle)))
                         * this.Profile.GroupWander;

        Vector3 desired = leader + separation + cohesion + wander;
        float magnitude = desired.LengthSquared();
        // Caps the length at 1, comparing the square to avoid a root when under it.
        if (magnitude > 1f)
            desired /= MathF.Sqrt(magnitude);

        // Snapped with default movement abilities, not MoveAbilities. The result is an offset from
        // the owner.
        return this.OnMesh(owner + desired, NavMovement.Default) - owner;
    }

    /// <summary>The navigation-mesh position nearest <paramref name="point"/>.</summary>
    internal Vector3 OnMesh(Vector3 point, NavMovement abilities)
        => this.Owner.Manager?.Walkable(point, abilities) ?? point;

    /// <summary>
    /// The result lies in [−π, π]; 7 becomes about 0.717.
    /// </summary>
    internal static float WrapAngle(float angle)
        => MathF.IEEERemainder(angle, MathF.Tau);

    /// <summary>Applies an order specification to this NPC.</summary>
    public void Give(GiveOrderSpec spec, bool byName)
    {
        ArgumentNullException.ThrowIfNull(spec);
        (this.WanderSpeed, this.TargetArea) = (spec.WanderSpeed, spec.TargetArea);
        this.SetOrder(spec.Order, spec.ReactTo, spec.Reaction, spec.PriorityTarget, spec.PriorityAbility,
            spec.Trigger, spec.Events);

        if (spec.IdleAnimation is { } idle)
            this.Owner.SpecialIdleAnimation = idle;
        if (spec.Animation is { } animation)
            this.Owner.GoToAnimation(animation, 0.2f);
        if (byName && spec.Order == Order.Panic)
            this.Owner.OrderPanic();
    }

    /// <summary>Clears the current order, dropping the state machine to idle.</summary>
    public void DropToIdle()
    {
        // Same unwinding as SetOrder, but the order and events are kept.
        while (!ReferenceEquals(this.State, AiStates.Idle))
        {
            if (ReferenceEquals(this.State, AiStates.Attack))
                this.ReleaseTarget();
            this.PopState();
        }
    }

    internal void Fire(int trigger)
    {
        // Zero means no trigger. Local listeners hear it before the manager's Minds.
        if (trigger != 0)
        {
            this.Triggered?.Invoke(this, trigger);
            this.Owner.Manager?.Minds.Raise(this, trigger);
        }
    }

    /// <summary>
    /// Returns true when the NPC is walking or turning for an event, or when the next move may
    /// start now.
    /// </summary>
    internal bool RunEvents(float dt)
    {
        // && binds tighter. There is nothing to do with no events, or when all have run and the
        // delay has lapsed.
        if (this.Events is not { Length: > 0 } events || this.EventIndex >= events.Length
                                                      && this.EventDelay < 0f)
            return false;

        // A lapsed delay starts the current event.
        if (this.EventDelay < 0f)
            return this.Act(events, events[this.EventIndex]);
        if (float.IsNaN(this.EventDelay))
        {
            // Waiting on the preceding animation: fire its trigger once it has finished
            // or has been replaced.
            if (this.EventIndex > 0 && events[this.EventIndex - 1] is AnimationAiEvent preceding
                && (this.Owner.Animator?.Clock.HasFinished != false || this.Owner.CurrentAnimation != preceding.Animation))
            {
                // −1 makes the next call start the following event at once.
                this.EventDelay = -1f;
                this.Fire(events[this.EventIndex - 1].Trigger);
            }

            return false;
        }

        this.EventDelay -= dt;
        // When the delay lapses, the event before it fires its trigger.
        if (this.EventDelay < 0f && this.EventIndex > 0)
            this.Fire(events[this.EventIndex - 1].Trigger);

        // True when the next event is a move that may start now, so moves chain.
        return this.EventIndex < events.Length && events[this.EventIndex] is MoveAiEvent && this.EventDelay <= 0f;
    }

    bool Act(AiEvent[] events, AiEvent current)
    {
        switch (current)
        {
            case MoveAiEvent event1:
            {
                return this.Walk(events, event1);
            }

            case AnimationAiEvent animation:
                if (animation.IdleAnimation is { } idle)
                    this.Owner.SpecialIdleAnimation = idle;
                this.Owner.GoToAnimation(animation.Animation, animation.BlendTime);
                // A delay below float.Epsilon means waiting for the animation itself, marked by
                // NaN.
                this.EventDelay = animation.Delay < float.Epsilon ? float.NaN : animation.Delay;
                this.EventIndex++;
                return false;

            case FaceAiEvent event3:
                return this.Turn(event3);

            case KillAiEvent kill:
                if (kill.Remove)
                    this.Owner.Terminate();
                else
                    this.Owner.Kill();
                return false;

            case LoopAiEvent loop:
                // A reversing loop flips the events before the loop event, then restarts.
                if (loop.Reverse && events.Length > 2)
                    for (int i = 0; i < (events.Length - 1) / 2; i++)
                        (events[i], events[^(2 + i)]) = (events[^(2 + i)], events[i]);
                // The swap works on this agent's own copy, so the new order stays for later
                // passes.
                this.EventIndex = 0;
                return false;
            default:
                return false;
        }
    }

    bool Walk(AiEvent[] events, MoveAiEvent move)
    {
        // A follower measures from its leader's position.
        Vector3 here = this.Leader?.Owner.Position ?? this.Owner.Position;
        Vector3 towards = move.Waypoint - here;
        towards.Y = 0f;
        if (towards.LengthSquared() >= 0.25f)
        {
            // Farther than half a unit: walk there.
            this.WayPoint = move.Waypoint;
            this.PushState(AiStates.Move);
            return true;
        }
        // Turns until the facing is within about 8 degrees (dot 0.99). Returning true keeps the
        // event current.
        if (move.FixedDirection && Vector3.Dot(this.Owner.Body.Facing, move.Direction) < 0.99f)
        {
            this.Owner.Body.WantedDirection = move.Direction;
            return true;
        }

        this.EventDelay = move.Delay;
        // A zero delay fires the trigger here. A longer one fires from RunEvents when it lapses.
        if (move.Delay < float.Epsilon)
            this.Fire(move.Trigger);
        this.EventIndex++;
        return this.EventIndex < events.Length && events[this.EventIndex] is MoveAiEvent && this.EventDelay <= 0f;
    }

    bool Turn(FaceAiEvent face)
    {
        Vector3 direction = face.Direction;
        if (face.TargetId != 0)
        {
            // The id is tried as an entity first, then as a locator. If neither exists, the event
            // is skipped with its delay.
            if ((this.Owner.Manager?.FindByUniqueId(face.TargetId)?.Position
                 ?? this.Owner.Manager?.Places?.Locator(face.TargetId)) is not {} target)
            {
                (this.EventDelay, this.EventIndex) = (face.Delay, this.EventIndex + 1);
                return false;
            }

            Vector3 toward = target - this.Owner.Position;
            toward.Y = 0f;
            // Standing on the target keeps the current facing.
            direction = toward.LengthSquared() > 1e-12f ? Vector3.Normalize(toward) : this.Owner.Body.Facing;
        }

        this.Owner.Body.WantedDirection = direction;
        if (Vector3.Dot(direction, this.Owner.Body.Facing) < 0.99f)
            return true;

        (this.EventDelay, this.EventIndex) = (face.Delay, this.EventIndex + 1);
        return false;
    }
}
