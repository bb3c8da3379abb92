using System;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Animation.Actions;

/// <summary>
/// Blocks with the item in <see cref="Slot"/>
/// while the action runs,
/// and tells the owner's AI that its block ability is done.
/// </summary>
public sealed class Block : AnimationAction
{
    public Block(float start, float end, int slot)
        : base(start, end)
    {
        if (slot is < 0 or >= 8)
        {
            throw new ArgumentOutOfRangeException(nameof(slot), slot, "not a slot");
        }

        Slot = slot;
    }

    public int Slot { get; }

    public override void Run(Character owner, bool first)
    {
        // Set on every run. -1 means no block, and Stop restores it.
        owner.BlockSlot = Slot;
        // Only a busy block ability is marked done; any other ability the mind is busy with is
        // left alone.
        if (owner.Mind is { } mind && mind.BusyAbility is BlockBehaviour block)
        {
            mind.Done(block);
        }
    }

    public override void Stop(Character owner)
    {
        owner.BlockSlot = -1;
    }
}

/// <summary>
/// Frees the owner when the action starts:
/// lessens its entanglement by <see cref="Magnitude"/>,
/// or breaks it free of a grip.
/// </summary>
public sealed class BreakFree : AnimationAction
{
    public BreakFree(float start, float end, float magnitude)
        : base(start, end)
    {
        Magnitude = Finite(magnitude, nameof(magnitude));
    }

    public float Magnitude { get; }

    public override void Run(Character owner, bool first)
    {
        // Entanglement takes precedence: a grip is broken only when the owner is not entangled.
        if (first && owner.IsEntangled)
        {
            owner.DecreaseEntanglement(Magnitude, Elements.Earth);
        }
        else if (first && owner.IsGripped)
        {
            owner.BreakFree();
        }
    }
}

/// <summary>
/// Shows or hides the item in a slot.
/// </summary>
public sealed class WeaponVisibility : AnimationAction
{
    public WeaponVisibility(float start, float end, int slot, bool visible)
        : base(start, end)
    {
        if (slot is < 0 or >= 8)
        {
            throw new ArgumentOutOfRangeException(nameof(slot), slot, "not a slot");
        }

        Slot = slot;
        Visible = visible;
    }

    public int Slot { get; }

    public bool Visible { get; }

    public override void Run(Character owner, bool first)
    {
        // Applied on every run, so the visibility is reasserted while the action holds. An empty
        // slot is skipped.
        if (owner.ItemIn(Slot) is { } item)
        {
            item.IsVisible = Visible;
        }
    }
}
