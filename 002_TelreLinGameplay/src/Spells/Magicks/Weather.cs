using System;
using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Navigation;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// Bring the rain or the blizzard: for a timespan the weather applies its element's
/// status to everything around the caster (a blizzard also freezes liquids); as a
/// storm it strikes <see cref="Thunderbolt"/>s nearby. Raising a second one of the
/// same kind renews the one standing.
/// </summary>
public sealed class Weather : Entity, IMagickEffect
{
    public const float RainTime = 17.5f;
    public const float BlizzardTime = 10f;
    public const float BlizzardFade = 1f;

    public const float Tick = 0.25f;
    public const float Magnitude = 0.25f;
    public const float FirstBolt = 2f;
    public const float Spread = 20f;
    public const float BoltReach = 5f;

    public const string RainSound = "magick_rain";
    public const string BlizzardSound = "magick_blizzard";
    public const string StormSound = "magick_thunderstorm";

    private EntityManager? level;
    private float ttl, fade, tick;
    // NaN while it's not a storm, yet.
    private float boltTimer = float.NaN;

    private Weather(Character caster, Elements element, float time, float fade)
    {
        Caster = caster;
        Element = element;
        ttl = time;
        this.fade = fade;
    }

    public Character Caster { get; private set; }

    /// <summary>The caster who raised the weather last.</summary>
    public Character Owner => Caster;
    public Elements Element { get; }
    public bool IsStorm => !float.IsNaN(boltTimer);

    public override Vector3 Position => Caster.Position;
    public override float Radius => Spread;
    /// <summary>
    /// Dead only once both run out; the fade starts counting down only after the timespan reaches
    /// zero.
    /// </summary>
    public override bool IsDead => ttl <= 0 && fade <= 0;
    public override bool IsRemovable => IsDead;

    protected internal override void OnAdded() => level = Manager;

    protected internal override void OnRemoved()
    {
        level?.RaiseCue(this, new SoundStopCue(Element == Elements.Cold ? BlizzardSound : RainSound));
        if (IsStorm) level?.RaiseCue(this, new SoundStopCue(StormSound));
    }

    internal static Weather? Start(Character caster, Elements element, float time, float fade)
    {
        var level = caster.Manager;
        // Outdoors only; a second raise of the same kind renews the one standing.
        if (level is null || level.Indoors) return null;
        // The cast sound plays even when an existing weather is renewed or the 512 cap refuses a
        // new one.
        caster.RaiseCue(new SoundCue(element == Elements.Cold ? BlizzardSound : RainSound,
                                     SoundBank.Spells, caster.Position, caster.Body.Facing));

        var existing = level.Entities.OfType<Weather>().FirstOrDefault(w => w.Element == element && !w.IsDead);
        if (existing is not null)
        {
            (existing.ttl, existing.fade, existing.Caster) = (time, MathF.Max(existing.fade, fade), caster);
            return existing;
        }
        // Checked after the renewal lookup, so renewing works even when the level is at its
        // 512-entity cap.
        if (level.Entities.Count >= EntityManager.Capacity) return null;

        var weather = new Weather(caster, element, time, fade);
        level.Add(weather);
        return weather;
    }

    /// <summary>Turn it into a storm — lightning starts to strike.</summary>
    internal void Storm()
    {
        if (IsStorm) return;
        boltTimer = FirstBolt;
        Manager?.RaiseCue(this, new SoundCue(StormSound, SoundBank.Spells, Position, Vector3.UnitX));
    }

    /// <summary>Stop the rain: run the fade out to its end.</summary>
    public void End() => ttl = fade = 0;

    public override void Update(float dt)
    {
        ttl -= dt;
        if (ttl <= 0) fade -= dt;
        // Nothing is soaked or frozen once dead, even while the entity lingers before removal.
        if (IsDead || Manager is not { } level) return;

        if ((tick -= dt) <= 0)
        {
            // The tick starts at zero, so the first soak lands on the first update and then
            // repeats every quarter second.
            tick = Tick;
            Soak(level);
            // A blizzard ices the waters a little, in case it's standing in some.
            if (Element == Elements.Cold)
                foreach (var liquid in level.Liquids) liquid.FreezeAll(Tick);
        }

        // No bolts during the fade; the timer doesn't even count down once the timespan has run
        // out.
        if (IsStorm && ttl > 0 && (boltTimer -= dt) <= 0)
        {
            boltTimer = 0.5f + (float)Caster.NextRandom() * 0.5f;
            // For a random value r in [0,1), (int)(r*2)+1 strikes one or two bolts.
            for (int n = (int)(Caster.NextRandom() * 2) + 1, i = 0; i < n; i++) Bolt(level);
        }
    }

    private void Soak(EntityManager level)
    {
        var hit = new DamageEntry(AttackProperties.Status, Element, 0, Magnitude);
        // The list may change while we soak...
        foreach (var entity in level.Entities.ToList())
        {
            if (!entity.IsDamageable || entity is Missile || entity.IsDead) continue;
            if (level.IsProtectedByShield(entity, out _)) continue;
            // Characters with full resistance to the element (1 or more) are left untouched.
            if (entity is Character character && character.Defences.ResistanceAgainst(Element, character.Statuses.Active) >= 1f)
                continue;
            entity.Damage(hit, Caster, default);
        }
    }

    private void Bolt(EntityManager level)
    {
        // Within the circle, uniform across it.
        float distance = MathF.Sqrt((float)Caster.NextRandom()) * Spread;
        float angle = (float)Caster.NextRandom() * (float)(Math.PI * 2);
        var spot = level.Walkable(Caster.Position + new Vector3(MathF.Cos(angle) * distance, 0, MathF.Sin(angle) * distance), NavMovement.All);

        // The tallest target standing there, if any; else the ground itself.
        Entity? target = null;
        // This starts below any real height, so any eligible entity becomes the first target.
        float height = float.MinValue;
        foreach (var entity in level.Query(spot, BoltReach, true, true))
        {
            if (!entity.IsDamageable || entity is Missile || (entity as Character)?.IsEthereal == true) continue;
            float top = Thunderbolt.Top(entity);
            if (top > height) (target, height) = (entity, top);
        }

        if (target is not null)
        {
            spot = target.Position;
            // The bolt hits the target from a point Spread units above it.
            target.Damage(Thunderbolt.Damage, Caster, spot + Vector3.UnitY * Spread);
        }
        Thunderbolt.Strike(level, Caster, spot, target is not IShield, 1.2f);
    }
}
