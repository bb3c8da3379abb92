/*
 * Casting Grease adds one GreaseSpray to the caster's level and raises its sound and spray cues.
 * The spray follows the caster and counts ttl down over half a second. Each update it turns its
 * direction, cuts its reach at shields and world geometry, and greases characters inside the arc.
 * Whenever it crosses a step boundary it drops a GreaseField on the floor below. Fields heat under
 * fire and cool under opposing elements, and burn at full temperature. Their burn damage is
 * limited through a Hits table shared by all fields of one manager.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// Grease: a spray sweeping an arc before the caster, greasing the characters it reaches and laying grease fields
/// on the floor along the way.
/// </summary>
public sealed class Grease : Magick
{
    public Grease() : base(MagickType.Grease, SweepClip)
    { }

    public override bool Execute(Character caster)
    {
        // No manager or a full level returns false without any fail sound.
        if (caster.Manager is not { } level || level.Entities.Count >= EntityManager.Capacity)
            return false;
        GreaseSpray spray = new(caster);
        level.Add(spray);
        caster.RaiseCue(new SoundCue("magick_grease", MagickEffects.SpellsBank, caster.Position, caster.Body.Facing));
        // The spray itself is the cue's source, so the ItemEffectEndCue raised in OnRemoved refers
        // to the same effect.
        caster.RaiseCue(new ItemEffectCue("magick_grease_spray", caster.CastSource, caster.Body.Facing, true, spray));
        return true;
    }

    public const string SpraySound = "magick_grease";
    public const string SprayEffect = "magick_grease_spray";
}

/// <summary>
/// One sweep of the spray: over 0.5 seconds the arc turns across the caster's front, greasing the characters it reaches
/// (shields and walls cut it short) and dropping a grease field on the floor each time it passes a step.
/// </summary>
public sealed class GreaseSpray : Entity, IMagickEffect
{
    public const float Lifetime = 0.5f;
    public const float Reach = 6.0f;
    /// <summary>
    /// Ten degrees in radians: the width of the arc used for greasing.
    /// </summary>
    public const float Arc = 1.0f * MathF.PI / 180.0f * 10.0f;
    public const float Height = 5.0f;
    public const float Short = 1.5f;
    public const int Fields = 6;

    private EntityManager? level;
    private float ttl = Lifetime;

    internal GreaseSpray(Character caster)
    {
        Caster = caster;
    }

    public Character Caster { get; }

    /// <summary>The caster, whose magick this is.</summary>
    public Character Owner => Caster;

    public override Vector3 Position => Caster.Position;
    public override float Radius => Reach;
    /// <summary>
    /// The spray also dies once the caster has no manager.
    /// </summary>
    public override bool IsDead => ttl <= 0.0f || Caster.Manager is null;
    public override bool IsRemovable => IsDead;

    protected internal override void OnAdded()
    {
        // The manager is kept so OnRemoved can raise the end cue without reading Manager.
        level = Manager;
    }

    protected internal override void OnRemoved()
    {
        level?.RaiseCue(this, new ItemEffectEndCue(this));
    }

    public void End() => ttl = 0.0f;

    public override void Update(float dt)
    {
        if (IsDead || Manager is not { } manager || Caster.World.IsDisposed)
        {
            ttl = 0.0f;
            return;
        }
        float arrived = ttl;
        ttl -= dt;
        // The step runs from 3.5 at full ttl to -2.5 at zero (Fields / 2 is integer 3). At ttl
        // 0.25 it is 0.5 × 6 − 3 + 0.5 = 0.5, so the facing is turned by −9°.
        Vector3 current = Turned(ttl / Lifetime * Fields - Fields / 2 + 0.5f);
        float reach = Reach;
        Segment ray = new(Caster.Position, current * reach);
        foreach (Entity shield in manager.Shields.OfType<Entity>())
        {
            if (shield.Entry(ray) is { } entry)
            {
                // Entry is a fraction along the ray: reach 6 with entry 0.5 becomes 3. Later
                // shields are tested against the already shortened ray.
                float before = reach * entry;
                ray = new(ray.Origin, ray.Delta * entry);
                reach = before;
            }
        }
        if (Caster.World.CastSegment(ray.Origin, ray.Origin + ray.Delta) is { } hit)
            reach *= hit.Fraction;
        foreach (Entity entity in manager.Query(Caster.Position, reach, true, false))
        {
            // The caster and characters already greased are skipped. ArcIntersect limits hits to
            // the 10° arc and Height around the current direction.
            if (entity is Character victim && !ReferenceEquals(victim, Caster) && !victim.Statuses.Has(StatusEffects.Greased)
                && victim.ArcIntersect(Caster.Position, current, reach, Arc, Height, out _))
                victim.AddStatus(StatusEffect.Create(StatusEffects.Greased, 0.0f, 1.0f));
        }

        // Step indices come from flooring the remaining fraction times 6, so they fall from 5 to
        // 0. From arrived 0.26 (index 3) to ttl 0.24 (index 2) a field drops at step 2. At most
        // one field drops per update, and a negative ttl gives index −1 and none.
        float crossed = MathF.Floor(arrived / Lifetime * Fields);
        float now = MathF.Floor(ttl / Lifetime * Fields);
        // Fields land 1.5 short of where the spray stops; a reach of 1.5 or less drops none.
        reach -= Short;
        if (now < crossed && now >= 0.0f && reach > 0.0f)
        {
            // Turned(now − 2.5) spreads indices 0..5 across ±45°. The ray starts 2 above that
            // point and looks 4 down for the floor.
            Vector3 toward = Caster.Position + Turned(now - 2.5f) * reach + Vector3.UnitY * 2.0f;
            if (Caster.World.CastSegment(toward, toward - Vector3.UnitY * 4.0f) is { } floor
                && manager.Entities.Count < EntityManager.Capacity)
                manager.Add(new GreaseField(Caster, floor.Position));
        }
    }

    /// <summary>The caster's facing turned by the step; ±2.5 steps turn it by ±45°.</summary>
    private Vector3 Turned(float step)
    {
        return Vector3.Transform(Caster.Body.Facing,
            Quaternion.CreateFromAxisAngle(Vector3.UnitY, -step / 2.5f * MathF.PI / 4.0f));
    }
}

/// <summary>
/// A spread of grease on the floor ("grease" decal) that makes grounded characters slip. Fire heats it and opposing
/// elements cool it; at full heat it burns, hurting what stands in it and wearing out three times as fast. It lasts
/// 60 seconds; past 72 fields the oldest is removed when another comes.
/// </summary>
public sealed class GreaseField : Entity
{
    public const float Lifetime = 60.0f;
    public const float BurnRate = 3.0f;
    public const float FieldRadius = 1.5f;
    public const float Warming = 0.5f;
    public const int MostFields = 72;
    public const string Decal = "grease";
    public const string BurnEffect = "grease_burning";

    public static readonly DamageEntry Burn = new(AttackProperties.Status, Elements.Fire, 240.0f,
        1.0f);

    /// <summary>
    /// Keyed weakly by manager: each level gets its own Hits, created lazily on first GetValue.
    /// </summary>
    private static readonly ConditionalWeakTable<EntityManager, Hits> Shared = new();

    private readonly Vector3 position;
    private EntityManager? level;
    private float temperature;
    private float ttl = Lifetime;

    public GreaseField(Character owner, Vector3 floor)
    {
        Owner = owner;
        position = floor;
    }

    public Character Owner { get; }
    public bool IsBurning { get; private set; }

    public override float Danger => IsBurning ? temperature * 10.0f : 0.5f;
    public override Vector3 Position => position;
    public override float Radius => FieldRadius;
    public override bool IsDamageable => true;
    /// <summary>
    /// Strictly below zero; Kill sets −1 to force death.
    /// </summary>
    public override bool IsDead => ttl < 0.0f;
    public override bool IsRemovable => IsDead;

    public override DamageResult Damage(DamageEntry damage, Entity? attacker, Vector3 attackPosition)
    {
        if ((damage.Element & Elements.Fire) == Elements.Fire)
        {
            // Heat adds the hit's magnitude, capped at 1, and Light acts only at 1. Magnitudes
            // 0.4, 0.4, 0.4 give 0.8 without burning, then 1 and burning. A neighbour's 240 fire
            // Burn saturates a field at once, so burning spreads across touching fields.
            temperature = MathF.Min(1.0f, temperature + damage.Magnitude);
            Light();
        }
        else if (ElementRelations.InclusiveOpposites(damage.Element, Elements.Fire))
        {
            temperature = MathF.Max(0.0f, temperature - damage.Magnitude);
            // Burning stops only when cooling brings the temperature exactly to 0.
            if (IsBurning && temperature <= 0.0f)
            {
                IsBurning = false;
                Manager?.RaiseCue(this, new ItemEffectEndCue(this));
            }
        }
        // The field takes no damage of its own; hits only change its temperature.
        return DamageResult.None;
    }

    /// <summary>Heat from outside, as other hits give the field.</summary>
    public void Ignite(float heat)
    {
        temperature = MathF.Min(1.0f, temperature + heat);
        if (!IsBurning && temperature >= 1.0f)
        {
            Light();
        }
    }

    public void Kill() => ttl = -1.0f;

    protected internal override void OnAdded()
    {
        if (Manager is not { } manager)
            return;
        level = manager;
        // With 72 other live fields, the first in the manager's entity order is killed, leaving 72
        // live fields including this one.
        List<GreaseField> others = manager.Entities.OfType<GreaseField>().Where(f => !ReferenceEquals(f, this) && !f.IsDead).ToList();
        if (others.Count >= MostFields)
            others[0].Kill();
        manager.RaiseCue(this, new DecalCue(Decal, position, Vector3.UnitY, Vector3.UnitX, FieldRadius));
    }

    protected internal override void OnRemoved()
    {
        if (IsBurning)
            level?.RaiseCue(this, new ItemEffectEndCue(this));
    }

    public override void Update(float dt)
    {
        if (Manager is not { } manager)
            return;

        Hits hits = Shared.GetValue(manager, _ => new Hits());
        // Every field calls Tick, but only the keeper advances the shared timers, once per update
        // round.
        hits.Tick(this, dt);
        if (IsBurning)
        {
            // A burning field warms back toward 1, so it keeps burning until cooling reaches 0.
            temperature = MathF.Min(1.0f, temperature + dt * Warming);
            // Burning the whole time wears out 60 seconds of life in 20.
            ttl -= dt * BurnRate;
            foreach (Entity entity in manager.Query(position, FieldRadius, false, false))
            {
                // Add succeeds only for entities not already listed. An entry lasts 0.25 seconds,
                // so any entity takes Burn at most once per quarter second across all of this
                // manager's fields. Other damageable fields are hit too.
                if (!ReferenceEquals(entity, this) && entity.IsDamageable && hits.Add(entity))
                    entity.Damage(Burn, Owner, position);
            }
        }
        else
        {
            ttl -= dt;
        }

        foreach (Character character in manager.Query(position, FieldRadius, false, false).OfType<Character>())
        {
            // Only grounded characters whose template is not Nonslippery are flagged; nothing here
            // clears the flag.
            if (character.Body.IsTouchingGround && !character.Template.Nonslippery)
                character.Body.Conditions = character.Body.Conditions with { IsOnGrease = true };
        }
    }

    private void Light()
    {
        if (IsBurning || temperature < 1.0f)
            return;
        IsBurning = true;
        Manager?.RaiseCue(this, new ItemEffectCue(BurnEffect, position, Vector3.UnitY, false, this));
    }

    /// <summary>Per-manager damage for the field: one hit per entity per quarter second across that manager's spreads.</summary>
    private sealed class Hits
    {
        private GreaseField? keeper;
        private readonly Dictionary<Entity, float> times = new(ReferenceEqualityComparer.Instance);

        public bool Add(Entity entity) => times.TryAdd(entity, 0.25f);

        public void Tick(GreaseField field, float dt)
        {
            // A missing keeper, or one that has left its manager, is replaced by the first field
            // to tick.
            if (keeper is null || keeper.Manager is null)
                keeper = field;
            if (!ReferenceEquals(keeper, field))
                return;
            // The keys are copied so entries can be removed while iterating.
            foreach (Entity entity in times.Keys.ToList())
            {
                if ((times[entity] -= dt) <= 0.0f)
                    times.Remove(entity);
            }
        }
    }
}
