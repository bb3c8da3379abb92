using System.Collections.Generic;
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Navigation;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// Napalm strike — a smoke marker for five seconds, then a two-second plane pass that
/// drops six bombs along a line across the caster's facing. Until the pass begins the
/// marker can be moved. Each bomb leaves burning grease, melts liquids around it and
/// blasts whatever stands nearby.
/// </summary>
public sealed class NapalmStrike : Entity, IMagickEffect
{
    public const float Wait = 5f;
    public const float Pass = 2f;
    public const float Run = 120f;
    public const float Bombs = 6f;
    public const float BlastRadius = 5f;
    public const float MeltRadius = 3.75f;
    public const float MeltMultiplier = 10f;

    public const string MarkerEffect = "magick_smoke_target";
    public const string BombEffect = "magick_napalm";
    public const string BombSound = "magick_napalm";
    public const string PlaneSound = "magick_plane_passby";

    /// <summary>Fire damage, knockback and burning to every body in the blast.</summary>
    public static readonly IReadOnlyList<DamageEntry> Blast =
    [
        new(AttackProperties.Damage, Elements.Fire, 2000f, 1f),
        new(AttackProperties.Knockback, Elements.Earth, 500f, 2f),
        new(AttackProperties.Status, Elements.Fire, 300f, 3f),
    ];

    private static readonly DamageEntry[] MeltingFire =
    [
        new(AttackProperties.Status, Elements.Fire, 0f, 3f),
    ];

    private readonly Vector3 _line;
    private Vector3 _target;
    private float _timer = Wait;
    private bool _passing;
    private int _bombs;

    internal NapalmStrike(Character caster, Vector3 target, Vector3 facing)
    {
        Caster = caster;
        _target = target;

        // Only the horizontal part of the facing counts. A quarter turn about Y makes the bomb
        // line run across the facing, not along it.
        Vector3 flat = facing with { Y = 0f };
        _line = Vector3.TransformNormal(flat, Matrix4x4.CreateRotationY(MathF.PI / 2f));
        // A straight up, down or zero facing leaves nothing to normalise, so the line falls back
        // to UnitX.
        _line = _line.LengthSquared() > 1e-12f ? Vector3.Normalize(_line) : Vector3.UnitX;
    }

    public Character Caster { get; }

    /// <summary>The caster, whose magick this is.</summary>
    public Character Owner => Caster;

    public override Vector3 Position => _target;
    public override float Radius => BlastRadius;
    public bool IsPassing => _passing;
    /// <summary>
    /// The strike is dead only once the pass has run out. End forces that state at once, with no
    /// wait and no bombs.
    /// </summary>
    public override bool IsDead => _passing && _timer <= 0f;
    public override bool IsRemovable => IsDead;

    /// <summary>Point the run somewhere else; only before the pass begins.</summary>
    internal bool MoveTo(Vector3 spot)
    {
        if (_passing) return false;
        _target = spot;
        Manager?.RaiseCue(this, new WorldEffectCue(MarkerEffect, _target, _line));
        return true;
    }

    protected internal override void OnAdded()
        => Manager?.RaiseCue(this, new WorldEffectCue(MarkerEffect, _target, _line));

    public void End()
    {
        _passing = true;
        _timer = 0f;
    }

    public override void Update(float dt)
    {
        _timer -= dt;

        // The first phase counts down the marker wait. The frame that ends the wait starts the
        // pass and drops nothing, and any overshoot of dt is discarded.
        if (!_passing)
        {
            if (_timer > 0f) return;
            _passing = true;
            _timer = Pass;
            Manager?.RaiseCue(this, new CameraShakeCue(_target, 0.5f, Pass));
            Manager?.RaiseCue(this, new SoundCue(PlaneSound, SoundBank.Additional, Position: _target, Facing: _line));
            return;
        }

        // fraction runs from 0 to 1 over the pass. At most one bomb drops per Update, so a long
        // frame delays the rest.
        float fraction = 1f - _timer / Pass;
        // Bombs at 0.705, 0.720, … of the pass.
        if (_bombs < Bombs && fraction >= 0.705f + _bombs * 0.015f)
        {
            // The lerp runs at fraction - 0.25, so the first bomb (0.455) lands 120 * (1 - 0.91) =
            // 10.8 m along the line and the sixth (0.53) lands 7.2 m back. The bombs are 3.6 m
            // apart.
            Bomb(Vector3.Lerp(_target + _line * Run, _target - _line * Run, fraction - 0.25f));
            _bombs++;
        }
    }

    private void Bomb(Vector3 over)
    {
        if (Manager is not { } manager || Caster.World.IsDisposed) return;
        // This is a vertical probe from 10 m above to 10 m below. With no ground hit, the bomb
        // makes no cue, no grease and no blast.
        SegmentHit? landing = Caster.World.CastSegment(over + Vector3.UnitY * 10f, over - Vector3.UnitY * 10f);
        if (landing is not { } hit) return;

        manager.RaiseCue(this, new WorldEffectCue(BombEffect, hit.Position, Vector3.UnitY));
        manager.RaiseCue(this, new SoundCue(BombSound, SoundBank.Additional, Position: hit.Position, Facing: Vector3.UnitY));
        manager.RaiseCue(this, new CameraShakeCue(hit.Position, 0.25f, 0.5f));

        // Each bomb leaves a burning patch of grease.
        if (manager.Entities.Count < EntityManager.Capacity)
        {
            var fire = new GreaseField(Caster, hit.Position);
            manager.Add(fire);
            // The grease is ignited only after it has been added to the manager.
            fire.Ignite(3f);
        }

        Explode(manager, Caster, hit.Position);
    }

    /// <summary>Blast and melting fire at a point.</summary>
    public static void Explode(EntityManager manager, Entity owner, Vector3 at)
    {
        Blasts.FreezeLiquids(manager, at, new Vector3(0f, 0f, MeltRadius), MathF.PI * 2f, MeltingFire, MeltMultiplier);

        foreach (Entity hit in manager.Query(at, BlastRadius, true, false))
        {
            if (!hit.IsDamageable) continue;
            // Bodies that cannot be damaged, and ethereal characters, take nothing.
            if (hit is Character character && character.IsEthereal) continue;
            hit.Damage(Blast, owner, at);
        }
    }
}
