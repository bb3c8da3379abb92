using System;
using System.Linq;
using System.Numerics;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Animation.Actions;
using TelreLin.Gameplay.Combat;

namespace TelreLin.Engine.Characters;

/// <summary>
/// One live Magicka animation action, reconstructed from its content shape.
///
/// <para>
/// These are the actions XNBs can name (the <c>AnimationActionContent</c>
/// hierarchy). An action id the animation actor has no live counterpart for maps
/// to <see langword="null"/>.
/// </para>
/// </summary>
public static class CharacterAnimationActions
{
    /// <summary>
    /// The live action a content record describes, or <see langword="null"/> when
    /// the clip is one this runtime has no analogue for.
    /// </summary>
    public static AnimationAction? Create(AnimationActionContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        float start = content.StartTime;
        float end = content.EndTime;
        // Any content type without an arm here falls through to null, and the set builder drops
        // null actions, so a new action kind needs its own arm to play at all.
        return content switch
        {
            MoveAction a => new Move(start, end,
                new Vector3(a.Velocity.X, a.Velocity.Y, a.Velocity.Z)),
            JumpAction a => new Jump(start, end, a.Elevation, a.MinRange, a.MaxRange),
            CrouchAction a => new Crouch(start, end, a.Radius, a.Length),
            EtherealAction a => new Ethereal(start, end, a.Ethereal, a.Alpha, a.Speed),
            InvisibleAction a => new Invisible(start, end, a.NoEffect),
            ImmortalAction a => new Immortal(start, end, a.Collide),
            RemoveStatusAction a => new RemoveStatus(start, end, Status(a.StatusEffect)),
            SuicideAction a => new Suicide(start, end, a.Overkill),
            BlockAction a => new Block(start, end, a.Weapon),
            BreakFreeAction a => new BreakFree(start, end, a.Magnitude),
            PlaySoundAction a => new PlaySound(start, end, a.Cue, (int)a.Banks),
            PlayEffectAction a => new PlayEffect(start, end, a.Effect, a.Bone, a.Attach),
            FootstepAction => new Footstep(start, end),
            CameraShakeAction a => new CameraShake(start, end, a.Duration, a.Magnitude),
            WeaponVisibilityAction a => new WeaponVisibility(start, end, a.Weapon, a.Visible),
            DealDamageAction a => new DealDamage(start, end, a.Weapon, (TelreLin.Gameplay.Items.DamageTargets)a.Targets),
            GunfireAction a => new Gunfire(start, end, a.Weapon, a.Accuracy),
            SpawnMissileAction a => new SpawnMissile(start, end, a.Weapon, ThrowVelocity(a),
                a.ItemAligned),
            DetachItemAction a => new DetachItem(start, end, a.Item,
                new Vector3(a.Velocity.X, a.Velocity.Y, a.Velocity.Z)),
            SpecialAbilityAction a => new SpecialAbility(start, end, a.Weapon,
                a.Ability is { } ability ? ItemTemplates.Special(ability) : null),
            CastSpellAction a => new CastSpell(start, end, a.Source),
            GripAction a => new Grip(start, end, a.Type, a.Radius, a.BreakFreeTolerance,
                a.GripAttachBone, a.TargetAttachBone, a.FinishOnGrip),
            DamageGripAction a => new TelreLin.Gameplay.Animation.Actions.DamageGrip(start, end,
                a.DamageToOwner,
                [.. a.Damages.Select(ItemTemplates.Damage)]),
            ReleaseGripAction => new ReleaseGrip(start, end),
            ThrowGripAction => new ThrowGrip(start, end),
            OverkillGripAction => new OverkillGrip(start, end),
            TongueAction a => new Tongue(start, end, a.MaxLength),
            _ => null,
        };
    }

    /// <summary>
    /// The action's launch velocity, or <see langword="null"/> when the velocity is
    /// zero and the projectile keeps its own launch.
    ///
    /// <para>
    /// A velocity component that is not a finite number is refused rather than
    /// replayed as a number.
    /// </para>
    /// </summary>
    private static Vector3? ThrowVelocity(SpawnMissileAction a)
    {
        Vector3 velocity = new(a.Velocity.X, a.Velocity.Y, a.Velocity.Z);
        // NaN or infinity is refused with InvalidDataException, which the bestiary treats as an
        // unreadable definition, so the whole character is rejected.
        if (!float.IsFinite(velocity.X) || !float.IsFinite(velocity.Y)
            || !float.IsFinite(velocity.Z))
        {
            throw new System.IO.InvalidDataException("a missile velocity must be finite");
        }
        // The threshold is on the squared length, so speeds under 0.001 count as zero; for example
        // (0.0005, 0, 0) squares to 2.5e-7 and yields null.
        return velocity.LengthSquared() <= 1e-6f ? null : velocity;
    }

    /// <summary>
    /// A named status effect, refused when the name is not one the game defines -
    /// the animation actor only ever removes statuses by name.
    /// </summary>
    private static TelreLin.Gameplay.Combat.StatusEffects Status(string name)
    {
        // Parsing ignores case. IsDefined is needed because TryParse also accepts numeric strings
        // and comma lists that name no single defined value.
        return Enum.TryParse(name, ignoreCase: true,
                out TelreLin.Gameplay.Combat.StatusEffects status)
            && Enum.IsDefined(status)
            ? status
            : throw new System.IO.InvalidDataException($"unknown status effect '{name}'");
    }
}
