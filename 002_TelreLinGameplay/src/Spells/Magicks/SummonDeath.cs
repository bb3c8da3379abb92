using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Navigation;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// The death summon spell: Death arrives to kill somebody — the weakest of those around the
/// caster, or the caster himself if there is nobody. Only one of him is about at a time.
/// </summary>
public sealed class SummonDeath : Magick
{
    public SummonDeath()
        : base(MagickType.SDeath, "cast_magick_direct")
    {
    }

    /// <summary>How far around the caster a victim is looked for.</summary>
    public const float SearchRadius = 40;

    /// <summary>How far out from the victim Death is set down.</summary>
    public const float Distance = 7;

    /// <summary>Anywhere this close to the victim is thrown away and another spot picked.</summary>
    public const float MinimumDistance = 2;

    /// <summary>The sound played when he is cast.</summary>
    public const string Cry = "magick_summon_death";

    public override bool Execute(Character caster)
    {
        EntityManager? manager = caster.Manager;
        if (manager is null
            || manager.Entities.Count >= EntityManager.Capacity
            || manager.Entities.OfType<Reaper>().Any(static reaper => !reaper.IsDead))
        {
            return Fail(caster);
        }

        // With nobody qualifying, Death comes for the caster.
        Character victim = Victim(manager, caster) ?? caster;
        if (Arrival(manager, caster, victim.Position) is not { } from)
        {
            return Fail(caster);
        }

        Sound(caster, Cry);
        manager.Add(new Reaper(caster.World, victim, from, caster));
        return true;
    }

    /// <summary>
    /// Where he arrives: a walkable spot <see cref="Distance"/> away in a random direction,
    /// stepping on from there until one is at least <see cref="MinimumDistance"/> from the
    /// victim, within ten tries.
    /// </summary>
    private static Vector3? Arrival(EntityManager manager, Character caster, Vector3 victim)
    {
        Vector3 spot = victim;
        // Each try steps 7 m on from the previous spot, not from the victim, so later tries
        // wander; ten misses fail the cast.
        for (int i = 0; i < 10; i++)
        {
            // A draw in [0, 1) maps to an angle in [-π, π).
            float angle = ((float)caster.NextRandom() - .5f) * 2 * MathF.PI;
            spot = manager.Walkable(
                spot + new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle)) * Distance,
                NavMovement.Default);

            // Walkable may snap the spot back near the victim, hence the check.
            if (Vector3.DistanceSquared(spot, victim) >= MinimumDistance * MinimumDistance)
            {
                return spot;
            }
        }

        return null;
    }

    /// <summary>
    /// Who Death goes for: the weakest of those around the caster — fraction of health, not
    /// amount. Undead are passed over, and so is anybody already at no health.
    /// </summary>
    public static Character? Victim(EntityManager manager, Character caster)
    {
        List<Entity> around = manager.Query(caster.Position, SearchRadius).ToList();
        if (around.Count == 0)
        {
            return null;
        }

        // The modulo keeps the index in range should the draw reach 1.
        int turn = (int)(caster.NextRandom() * around.Count) % around.Count;
        Character? weakest = null;
        float dying = 1;

        /* Starting at a random one, so of two equally weak ones either may be picked. */
        for (int i = 0; i < around.Count; i++)
        {
            if (around[(i + turn) % around.Count] is not Character { IsDead: false } character
                || (character.Factions & Factions.Undead) != 0)
            {
                continue;
            }

            float left = character.HitPoints / character.MaxHitPoints;
            // dying starts at 1, so someone at full health can still be picked; above 1, at zero,
            // or NaN is never picked. Example: 30/120 = 0.25 beats 50/100 = 0.5. Ties go to the
            // later one in the rotation.
            if (left is > 0 and <= 1 && left <= dying)
            {
                dying = left;
                weakest = character;
            }
        }

        return weakest;
    }
}

/// <summary>
/// Death himself: glides towards his target, winds up once in range, then swings a scythe that
/// kills whoever it crosses. The level's clock is slowed while he is about.
/// </summary>
public sealed class Reaper : Entity, IMagickEffect
{
    public enum Phase { Glide, Rising, Falling, Vanishing, Done }

    /// <summary>How fast he glides, in metres per second.</summary>
    public const float Speed = 8;

    /// <summary>The clock's rate while he is about.</summary>
    public const float Slowed = 0.25f;

    /// <summary>Height above the ground he floats at.</summary>
    public const float HoverHeight = 1.2f;

    /// <summary>How long the wind-up takes.</summary>
    public const float Rise = .833f;

    /// <summary>How long the swing takes.</summary>
    public const float Fall = 1.667f;

    /// <summary>How long he stays after the swing.</summary>
    public const float Vanish = 1.042f;

    /// <summary>The part of the swing in which the blade cuts.</summary>
    public const float CutFrom = .1f, CutTo = .8f;

    /// <summary>How long anybody the scythe has cut is left alone afterwards.</summary>
    public const float Spared = 1.5f;

    /// <summary>How far the blade reaches up and down, and beyond a character's radius.</summary>
    public const float Reach = 2;

    /// <summary>The sound bank his own sounds are in.</summary>
    public const int CharactersBank = 32;

    /// <summary>The sound bank the scythe's sounds are in.</summary>
    public const int WeaponsBank = 128;

    public const string Pursuit = "boss_death_proximity";

    public const string Swing = "wep_death_scythe_swing";

    public const string Cut = "wep_death_scythe";

    public const string Gone = "boss_death_death";

    public const string SpawnEffect = "death_ethereal_spawn";

    public const string VanishEffect = "death_ethereal_despawn";

    private readonly PhysicsWorld world;
    private readonly Character target;
    private readonly float rangeSquared;
    private readonly Dictionary<Entity, float> spared = new();
    private Vector3 position;
    private Vector3 facing;
    private float clip;
    private bool swung;
    private bool struck;
    private float speed = Speed;
    private float spawnDelay = 2;
    private float slowTo = Slowed;

    /// <summary>Captured when he joins the level, so the clock can be restored on removal.</summary>
    private EntityManager? level;

    internal Reaper(PhysicsWorld world, Character target, Vector3 from, Character owner)
    {
        Owner = owner;
        this.world = world;
        this.target = target;

        SegmentHit? floor = world.CastSegment(from + Vector3.UnitY, from - Vector3.UnitY * 5);
        Vector3 standing = floor is { } hit ? hit.Position : from;
        // Starts 1.3 above the floor found from 1 m above to 5 m below, or above the spot itself;
        // Hover then eases him towards 1.2.
        this.position = standing + Vector3.UnitY * 1.3f;
        Vector3 toward = target.Position - this.position;
        toward.Y = 0;
        this.facing = Unit(toward, -Vector3.UnitZ);

        // The glide ends once the flat squared distance falls to this. For a target of radius 0.5:
        // 1.2 × (0.396 + 0.25) ≈ 0.775, about 0.88 m.
        this.rangeSquared = HoverHeight * (.396f + target.Radius * target.Radius);
    }

    /// <summary>Who summoned him.</summary>
    public Character Owner { get; }

    /// <summary>Who he has been sent for.</summary>
    public Character Target => this.target;

    public Phase Now { get; private set; }

    /// <summary>Whether he is still gliding, and so cannot be harmed.</summary>
    public bool IsEthereal => this.Now == Phase.Glide;

    public Vector3 Facing => this.facing;

    public override Vector3 Position => this.position;

    public override float Radius => .6f;

    public override bool IsDamageable => !this.IsEthereal;

    public override float Danger => 1000;

    public override bool IsDead => this.Now == Phase.Done;

    public override bool IsRemovable => this.IsDead;

    /// <summary>
    /// Only life damage reaches him, and not while he is ethereal; a damaging attack cuts his
    /// swing short.
    /// </summary>
    public override DamageResult Damage(DamageEntry damage, Entity attacker, Vector3 attackPosition)
    {
        // Every Life bit must be present. While ethereal, nothing lands and struck stays false.
        if ((damage.Element & Elements.Life) != Elements.Life || this.IsEthereal)
        {
            return DamageResult.None;
        }

        // A hit during the wind-up only counts in Swipe. On the swing's first frame the swept
        // share is dt/1.667, below CutFrom for frames shorter than about 0.17 s, so the swing ends
        // before the blade cuts.
        this.struck |= damage.Attack.HasFlag(AttackProperties.Damage);
        return DamageResult.Hit;
    }

    /// <summary>Throws him away, wherever he is.</summary>
    public void Kill() => this.Now = Phase.Done;

    /// <summary>Ends him without cutting anybody down.</summary>
    public void End() => this.Kill();

    protected internal override void OnAdded()
    {
        this.level = this.Manager;

        this.level?.RaiseCue(this,
            new WorldEffectCue(SpawnEffect, this.position, this.facing));

        this.level?.RaiseCue(this,
            new SoundCue(Pursuit, CharactersBank,
                         this.position, this.facing));

        this.level?.RaiseCue(this,
            new SoundCue("magick_timewarp", SoundBank.Spells,
                         this.position, this.facing));
    }

    protected internal override void OnRemoved()
    {
        if (this.level is not { } level)
        {
            return;
        }

        level.TimeModifier = 1;
        level.RaiseCue(this, new SoundStopCue(Pursuit));
        level.RaiseCue(this, new SoundStopCue("magick_timewarp"));
    }

    public override void Update(float dt)
    {
        if (this.Manager is not { } manager || this.IsDead)
        {
            return;
        }

        float was = manager.TimeModifier;
        // Eases the clock towards slowTo by dt/slowTo of the gap each frame, held within [0.01,
        // 1], so the division below never meets zero from the modifier. From 1 with dt 0.05 and
        // target 0.25: 1 + (0.25 − 1) × 0.2 = 0.85.
        manager.TimeModifier = Math.Clamp(was + (this.slowTo - was) * (dt / this.slowTo), .01f, 1);

        /* He himself runs at the unslowed rate. */
        dt /= manager.TimeModifier * manager.TimeMultiplier;

        // A copy is iterated so entries can be removed or rewritten inside the loop.
        foreach ((Entity entity, float left) in this.spared.ToList())
        {
            if (left - dt <= 0)
            {
                this.spared.Remove(entity);
            }
            else
            {
                this.spared[entity] = left - dt;
            }
        }

        this.Hover(dt);

        // Spared timers and hovering run before this check. A lost target ends him, and OnRemoved
        // then puts the clock back to 1.
        if (this.target.IsDead || this.target.Manager is null)
        {
            this.Now = Phase.Done;
            return;
        }

        switch (this.Now)
        {
            case Phase.Glide:
                this.Glide(manager, dt);
                break;

            case Phase.Rising:
                this.Raise(dt);
                break;

            case Phase.Falling:
                this.Swipe(manager, dt);
                break;

            case Phase.Vanishing:
                this.Go(dt);
                break;
        }
    }

    /// <summary>
    /// Moves him towards the target while gliding, once the spawn delay is over, and eases him
    /// towards his hover height above the ground beneath.
    /// </summary>
    private void Hover(float dt)
    {
        // For the first 2 s he only turns in place; spawnDelay counts down only while gliding.
        if (this.Now == Phase.Glide && this.spawnDelay <= 0)
        {
            Vector3 bearing = this.target.Position - this.position;
            bearing.Y = 0;
            // The zero fallback stops him on top of the target rather than moving along a stale
            // direction.
            this.position += Unit(bearing, Vector3.Zero) * this.speed * dt;
        }

        if (this.world.CastSegment(this.position + Vector3.UnitY, this.position - Vector3.UnitY * 3) is { } floor)
        {
            // Closes a dt share of the height gap each frame, so he settles rather than snaps.
            // With no floor from 1 m above to 3 m below, his height is left alone.
            this.position.Y += (floor.Position.Y + HoverHeight - this.position.Y) * dt;
        }
    }

    /// <summary>Turns towards the target and, once in range, starts the wind-up.</summary>
    private void Glide(EntityManager manager, float dt)
    {
        Vector3 to = this.target.Position - this.position;
        to.Y = 0;
        // The turn share per frame scales with speed: 8 × dt while gliding.
        this.Turn(to, 1 * this.speed * dt);
        this.spawnDelay -= dt;

        if (to.LengthSquared() > this.rangeSquared)
        {
            return;
        }

        this.Now = Phase.Rising;
        this.speed = 0;
        this.clip = Rise;

        manager.RaiseCue(this,
            new SoundCue(Swing, WeaponsBank, this.position,
                         this.facing));
    }

    /// <summary>Counts down the wind-up, then starts the swing.</summary>
    private void Raise(float dt)
    {
        this.clip -= dt;
        if (this.clip <= 0)
        {
            this.Now = Phase.Falling;
            this.clip = Fall;
        }
    }

    /// <summary>
    /// The swing: keeps turning after the target, cuts anybody the blade reaches while it is
    /// through, never the same one twice, and ends once he has been struck or the swing is over.
    /// </summary>
    private void Swipe(EntityManager manager, float dt)
    {
        Vector3 to = this.target.Position - this.position;
        to.Y = 0;

        /* keeps following the target into the cut, only slowing once already on top of it */
        this.Turn(to, Math.Clamp(to.LengthSquared() - this.rangeSquared * 1.1f, 0, 1) * 4 * dt);

        this.clip -= dt;
        // The share of the swing gone, 0 to 1. Cutting runs from about 0.17 s to 1.33 s into the
        // 1.667 s swing.
        float swept = 1 - this.clip / Fall;
        if (swept is >= CutFrom and <= CutTo)
        {
            // The swing sound plays once more as the cut starts; Glide already played it at the
            // wind-up.
            if (!this.swung)
            {
                this.swung = true;
                manager.RaiseCue(this,
                    new SoundCue(Swing, WeaponsBank,
                                 this.position, this.facing));
            }

            foreach (Character character in manager.Query(this.position, 3)
                                                   .OfType<Character>()
                                                   .Where(this.InBlade)
                                                   .ToList())
            {
                manager.RaiseCue(this,
                    new SoundCue(Cut, WeaponsBank, this.position,
                                 this.facing));

                // Damage equal to the current health, as arcane.
                character.Hurt(character.HitPoints, Elements.Arcane);
                // 1.5 s outlasts the roughly 1.17 s cut window, so nobody is cut twice in one
                // swing.
                this.spared[character] =
                    Spared;
            }
                
        }

        if (this.struck || this.clip <= 0)
        {
            this.Now = Phase.Vanishing;
            this.clip = Vanish;

            /* The clock returns to normal from here. */
            this.slowTo = 1;

            manager.RaiseCue(this,
                new SoundCue(Gone, CharactersBank, this.position,
                             this.facing));

            manager.RaiseCue(this, new WorldEffectCue(VanishEffect, this.position, this.facing));
        }
    }

    /// <summary>
    /// Whether the blade reaches a character: not spared, alive, within <see cref="Reach"/> up or
    /// down and across beyond its radius, and in front of him.
    /// </summary>
    private bool InBlade(Character character)
    {
        if (this.spared.ContainsKey(character) || character.IsDead)
        {
            return false;
        }

        Vector3 at = character.Position - this.position;
        Vector3 across = at with { Y = 0 };

        return MathF.Abs(at.Y) <= Reach
               && across.Length() <= Reach + character.Radius
               && Vector3.Dot(across, this.facing) >= 0;
    }

    /// <summary>Lets the clock return to normal, and ends him once the time is up.</summary>
    private void Go(float dt)
    {
        this.slowTo = 1;

        this.clip -= dt;
        if (this.clip <= 0)
        {
            this.Now = Phase.Done;
        }
    }

    /// <summary>Turns his facing towards <paramref name="way"/> by the share given.</summary>
    private void Turn(Vector3 way, float amount)
    {
        // A target straight above or below gives no flat direction, so he does not turn.
        if (way.LengthSquared() <= 1e-6f)
        {
            return;
        }

        // Lerping to the opposite direction at share 0.5 can give a near-zero vector; the current
        // facing is kept then.
        this.facing = Unit(Vector3.Lerp(this.facing, Vector3.Normalize(way), Math.Clamp(amount, 0, 1)), this.facing);
    }

    private static Vector3 Unit(Vector3 way, Vector3 fallback) =>
        way.LengthSquared() > 1e-6f ? Vector3.Normalize(way) : fallback;
}
