using System.Numerics;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Items;

/// <summary>Throwing an item — ItemManager.ThrowItem / Items/Item.cs:262-351 / Combat/Missile.cs.</summary>
/// <param name="Range">An unaimed throw flies at twice this speed; an aimed throw whose solve fails does too.</param>
/// <param name="Events">Spell events in trigger order; every event carries its own element, radius and time offset.</param>
/// <param name="Elevation">Launch angle above horizontal, radians; with a target it is added to the aiming
/// ability's own elevation.</param>
/// <param name="Homing">Turn rate, radians/second.</param>
/// <param name="Danger">ItemManager.ThrowItem threat.</param>
/// <param name="FacesVelocity">The flying tip turns along its velocity (spheres hide the turn).</param>
/// <param name="ProjectileRadius">Flying tip / impact / collision sphere radius.</param>
public sealed record RangedTemplate(
    float Range,
    IReadOnlyList<EventGroup> Events,
    float Elevation = 0,
    float Homing = 0,
    float Danger = 2,
    bool FacesVelocity = true,
    float ProjectileRadius = Ranged.DefaultRadius)
{
    /// <summary>
    /// Rejects non-finite numbers, a negative range, a null event list and any null group, and
    /// validates each group.
    /// </summary>
    public void Validate()
    {
        foreach (var (value, name) in new[]
        {
            (Range, nameof(Range)), (Elevation, nameof(Elevation)), (Homing, nameof(Homing)), (Danger, nameof(Danger))
        })
        {
            if (!float.IsFinite(value))
                throw new ArgumentOutOfRangeException(name, value, "must be finite");
        }

        if (Range < 0)
            throw new ArgumentOutOfRangeException(nameof(Range), Range, "must not be negative");
        // Written as !(x > 0) so that NaN fails along with zero and negative radii.
        if (!(ProjectileRadius > 0) || !float.IsFinite(ProjectileRadius))
            throw new ArgumentOutOfRangeException(nameof(ProjectileRadius), ProjectileRadius, "must be positive");

        ArgumentNullException.ThrowIfNull(Events);
        foreach (var group in Events)
        {
            ArgumentNullException.ThrowIfNull(group, nameof(Events));
            group.Validate();
        }
    }
}

public static class Ranged
{
    /// <summary>The XML projectile default when the item authors no <c>ProjectileSpheres</c> radius.</summary>
    public const float DefaultRadius = 0.25f;

    /// <summary>Item.cs:267 — the upward component of an unaimed, level throw.</summary>
    public const float FlatLift = 0.05f;

    /// <summary>Character.ThrowItem → ItemManager.ThrowItem (forced echo/critic shots). The velocity comes
    /// from <paramref name="velocity"/> where given, else an NPC AI's aimed throw, else ahead along the caster's
    /// facing. Returns null when nothing can fly: no spells to cast, no manager, a disposed world, the passive's
    /// own veto, or the per-world entity cap — the last only after the cooldown has started.</summary>
    /// <param name="velocity">The flight velocity, in the frame <paramref name="itemAligned"/> selects.</param>
    /// <param name="itemAligned">True → <paramref name="velocity"/> is item-local and turns along the held item
    /// (ItemManager.ThrowItem ← HandleInput.cs:311 — the player). False → it is a direction in the caster's own frame
    /// (HandleMagickConnections.cs:556-578, 622-625: critic bounce, echo reverse).</param>
    public static Missile? Launch(Character owner, Item item, Vector3? velocity, bool itemAligned)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(item);

        var ranged = item.Template.Ranged;
        var manager = owner.Manager;
        if (ranged is null || ranged.Events.Count == 0 || manager is null
            || owner.World.IsDisposed || !Passives.MayThrow(owner, item))
            return null;

        // ItemManager.ThrowItem only reads the ability; the solve that produced AimedBy stays with the AI.
        item.Cooldown = item.Template.CooldownTime;

        var aim = item.AimedBy;
        // A stale aim at a dead or removed target falls back to the unaimed throw.
        var target = aim is { Target.Manager: not null, Target.IsDead: false } a
            ? a
            : ((RangedAbility Ability, Entity Target)?)null;
        item.AimedBy = null;
        // A given velocity wins over the aim, but the aim's target still steers the missile when
        // Homing is non-zero.
        var flight = velocity is { } given
            ? Turn(given, itemAligned ? item.Transform : owner.RootMatrix())
            : target is { Ability: var ability, Target: var victim }
                ? AimAt(owner, item, ranged, ability, victim)
                : Ahead(owner, ranged);
        // This check comes after the cooldown is set and AimedBy is cleared, so a throw refused at
        // 512 entities still spends both.
        if (manager.Entities.Count >= EntityManager.Capacity)
            return null;

        // The Gungnir flies unguided with its own tip radius and always faces along its velocity.
        var gungnir = item.Template.PassiveAbility == PassiveAbility.Gungner;
        // A missile without a target gets zero homing, so it always flies straight.
        var missile = new Missile(
            owner.World, owner, item.Tip, flight,
            gungnir ? Passives.GungnirRadius : ranged.ProjectileRadius, ranged.Events,
            gungnir ? null : target?.Target,
            gungnir || target is null ? 0 : ranged.Homing, ranged.Danger,
            gungnir || ranged.FacesVelocity)
        {
            Look = ranged,
        };

        // A missile the manager refuses leaves no body behind in the world.
        try
        {
            manager.Add(missile);
        }
        catch
        {
            owner.World.Remove(missile.Body);
            throw;
        }

        // Only the Gungnir is recorded. Other throws leave Thrown untouched, so Flying and
        // MayThrow only gate the Gungnir.
        item.Thrown = gungnir ? missile : item.Thrown;
        // Started only once the manager has accepted it.
        missile.Start();
        return missile;
    }

    /// <summary>ItemManager.Turn: the item-local velocity taken onto the frame's normalised axes (translation ignored).</summary>
    internal static Vector3 Turn(Vector3 local, Matrix4x4 frame)
    {
        static Vector3 Axis(float x, float y, float z)
        {
            Vector3 v = new(x, y, z);

            // A row shorter than 1e-6 yields no axis and drops that component instead of producing
            // NaN.
            return v.LengthSquared() > 1e-12f ? Vector3.Normalize(v) : Vector3.Zero;
        }

        var xAxis = Axis(frame.M11, frame.M12, frame.M13);
        var yAxis = Axis(frame.M21, frame.M22, frame.M23);
        var zAxis = Axis(frame.M31, frame.M32, frame.M33);

        // Axes are normalised, so a frame that scales by 2 still turns (1, 0, 3) into (1, 0, 3),
        // not (2, 0, 6).
        return local.X * xAxis + local.Y * yAxis + local.Z * zAxis;
    }

    /// <summary>ItemManager.SolveQuadratic — the ballistic speed that lands a throw at the ability's plus the
    /// template's elevation on the target, measured on the XZ ground plane. The throw turns off the facing by up to
    /// 45° · <c>accuracy · random(−1,1) · (1 − accuracy)</c> and its speed scales by the same amount; a degenerate
    /// solve falls back to twice the range.</summary>
    private static Vector3 AimAt(Character owner, Item item, RangedTemplate ranged, RangedAbility ability, Entity target)
    {
        var at = item.Position;
        var rise = target.Position.Y - at.Y;
        Vector3 offPlane(Vector3 v) { v.Y = 0; return v; }
        var distance = Vector3.Distance(offPlane(target.Position), offPlane(at));
        var (elevation, angle) = MathF.SinCos(ability.Elevation + ranged.Elevation);
        // Only the facing's X and Z are used; its Y is replaced by the sine of the elevation.
        var flat = new Vector3(owner.Body.Facing.X * angle, elevation, owner.Body.Facing.Z * angle);

        // The deviation is largest at accuracy 0.5: ±0.25, that is up to 11.25° of turn and
        // 0.75–1.25× speed. Accuracy 0 or at least 1 gives none.
        var deviation = ability.Accuracy * (float)(owner.NextRandom() * 2 - 1) * MathF.Max(1 - ability.Accuracy, 0);
        // This is v² = g·d² / (2(d·tanθ − h)·cos²θ). With gravity −9.8, θ = 45°, d = 10 and h = 0,
        // v² = 98, so v ≈ 9.9.
        var speed = MathF.Sqrt(-owner.World.Settings.Gravity.Y * distance * distance
            / (2 * (distance * elevation / angle - rise) * angle * angle));
        // A target above d·tanθ makes the root negative, and d = h = 0 gives 0/0. Both end up
        // here.
        if (!float.IsFinite(speed))
            speed = ranged.Range * 2;
        speed *= deviation + 1;

        return Vector3.Transform(flat, Quaternion.CreateFromAxisAngle(Vector3.UnitY, deviation * MathF.PI / 4)) * speed;
    }

    /// <summary>ItemManager.ThrowItem with <c>AimedBy == null</c>: along the caster's facing at twice the range per
    /// second, raised by the template's elevation when it has one, else lifted by <see cref="FlatLift"/>.</summary>
    private static Vector3 Ahead(Character owner, RangedTemplate ranged)
    {
        var flat = owner.Body.Facing;
        // A zero or negative elevation falls back to the fixed lift. With Range 10, the throw goes
        // 20 units/s forward and 1 unit/s up.
        if (ranged.Elevation > 0)
        {
            var (rise, run) = MathF.SinCos(ranged.Elevation);
            flat = new Vector3(flat.X * run, rise, flat.Z * run);
        }
        else
            flat.Y = FlatLift;

        return flat * ranged.Range * 2;
    }
}
