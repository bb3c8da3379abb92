using System;
using System.Numerics;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Animation.Actions;

/// <summary>
/// Starts the item in <see cref="Slot"/> firing for
/// the held duration of <see cref="AnimationAction"/>.<see cref="AnimationAction.Start"/>.
///
/// A gun does not fire once and hang around the way a cast spell does.
/// It lives exactly as long as the action does.
/// </summary>
public sealed class Gunfire : AnimationAction
{
    public Gunfire(
        float start,
        float end,
        int slot,
        float accuracy
    )
        : base(start, end)
    {
        // Eight item slots, numbered 0 to 7; anything else is refused when the action is built.
        if (slot is < 0 or >= 8)
        {
            throw new ArgumentOutOfRangeException(nameof(slot), slot, "not a slot");
        }

        Slot = slot;
        Accuracy = Finite(accuracy, nameof(accuracy));
    }

    public int Slot { get; }

    public float Accuracy { get; }

    /// <summary>
    /// The gun starts only on the first run; later runs while the action holds leave it firing
    /// until Stop.
    /// </summary>
    public override void Run(Character owner, bool first)
    {
        if (first)
        {
            if (owner.HeldItem(Slot) is { } held)
            {
                Guns.Begin(owner, held, Accuracy);
            }
        }
    }

    /// <summary>
    /// Stop ends the firing that Run began, so the gun lasts exactly as long as the action.
    /// </summary>
    public override void Stop(Character owner)
    {
        if (owner.ItemIn(Slot) is { } held)
        {
            Guns.End(owner, held);
        }
    }
}

/// <summary>
/// Spawns a ranged weapon's shot.
/// Fired once, at <see cref="AnimationAction.Start"/>.
/// </summary>
public sealed class SpawnMissile : AnimationAction
{
    public SpawnMissile(float start, float end, int slot, Vector3? velocity, bool itemAligned)
        : base(start, end)
    {
        if (slot is < 0 or >= 8)
        {
            throw new ArgumentOutOfRangeException(nameof(slot), slot, "not a slot");
        }

        Slot = slot;
        // No velocity means the projectile keeps its own launch.
        Velocity = velocity is { } given ? Finite(given, nameof(velocity)) : null;
        ItemAligned = itemAligned;
    }

    public int Slot { get; }

    public Vector3? Velocity { get; }

    public bool ItemAligned { get; }

    public override void Run(Character owner, bool first)
    {
        // Later runs of the same action must not launch a second shot.
        if (!first)
        {
            return;
        }

        if (owner.HeldItem(Slot) is { } held)
        {
            Ranged.Launch(owner, held, Velocity, ItemAligned);
        }
    }
}

/// <summary>
/// Lets go of the item in <see cref="Slot"/>
/// and flings it away with <see cref="Velocity"/>,
/// the way the owner is facing.
/// </summary>
public sealed class DetachItem : AnimationAction
{
    public DetachItem(float start, float end, int slot, Vector3 velocity)
        : base(start, end)
    {
        if (slot is < 0 or >= 8)
        {
            throw new ArgumentOutOfRangeException(nameof(slot), slot, "not a slot");
        }

        Slot = slot;
        Velocity = Finite(velocity, nameof(velocity));
    }

    public int Slot { get; }

    public Vector3 Velocity { get; }

    public override void Run(Character owner, bool first)
    {
        if (first)
        {
            // Velocity is given in the owner's own frame and turned by its root matrix, so the
            // item flies off the way the owner faces.
            owner.Release(Slot, Ranged.Turn(Velocity, owner.RootMatrix()));
        }
    }
}

/// <summary>
/// Fires a special ability.
/// </summary>
public sealed class SpecialAbility : AnimationAction
{
    public SpecialAbility(float start, float end, int slot, SpecialAbilityTemplate? ability)
        : base(start, end)
    {
        // Slots above 7 are always refused; a negative slot is allowed only when the action brings
        // its own ability.
        if (slot >= 8 || (slot < 0 && ability is null))
        {
            throw new ArgumentOutOfRangeException(
                nameof(slot),
                slot,
                "a slot, or no slot with an ability of its own"
            );
        }

        // The ability is validated even when a real slot makes it unused below.
        ability?.Validate();
        // Every negative slot becomes -1, the single "no slot" value.
        Slot = slot < 0 ? -1 : slot;
        // With a real slot the given ability is dropped, so Ability and Slot never both apply.
        Ability = slot < 0 ? ability : null;
    }

    public int Slot { get; }

    public SpecialAbilityTemplate? Ability { get; }

    public override void Run(Character owner, bool first)
    {
        if (!first)
        {
            return;
        }

        if (Ability is { } ability)
        {
            SpecialAbilities.Execute(owner, ability);
            return;
        }

        owner.UseSpecialAbility(Slot);
    }
}

/// <summary>
/// Casts a spell, from a staff or from <see cref="Source"/>.
/// Casts once, at <see cref="AnimationAction.Start"/>.
/// </summary>
public sealed class CastSpell : AnimationAction
{
    public CastSpell(float start, float end, string? source)
        : base(start, end)
    {
        Source = source;
    }

    /// <summary>
    /// The spell to cast, or null for the held staff's.
    /// </summary>
    public string? Source { get; }

    public bool FromStaff => Source is null;

    public override void Run(Character owner, bool first)
    {
        // No cast while the owner already has a spell going, so the action never stacks a second
        // spell.
        if (first && owner.CurrentSpell is null)
        {
            owner.CastSpell(FromStaff, Source);
        }
    }

    public override void Stop(Character owner)
    {
        // Stop notifies whatever spell is current, even one this action did not start.
        owner.CurrentSpell?.AnimationEnded(owner);
    }
}
