using System.Numerics;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Hud;

/// <summary>
/// The icons for the spell queue. Like the wheel, we don't know how many
/// spells the player has up, and the icons visibly fly around as that
/// number changes, so this class holds the little animations instead.
/// </summary>
/// <remarks>
/// <para>
/// The one odd one out is adding a spell when all five slots are taken. The
/// sixth spell appears in the middle for a moment and fades away, without
/// ever taking a slot.
/// </para>
/// <para>
/// A merge or cancel is the other awkward one: the source flies to the
/// target, which takes on the result or, for a cancel, shrinks away with it.
/// </para>
/// </remarks>
public sealed class QueueIcons
{
    /// <summary>How many icons the queue can show at once.</summary>
    public const int Slots = 5;
    /// <summary>How quickly icons fly and colours fade.</summary>
    public const float Ease = 0.0025f;
    /// <summary>How large the results of merging and cancelling get.</summary>
    public const float GrowScale = 1.5f;
    /// <summary>How close is close enough.</summary>
    public const float Close = 0.1f;
    /// <summary>How close is close enough for an icon to count as having arrived.</summary>
    public const float ClosePlace = 0.75f;

    /// <summary>Where the icons sit, one per slot.</summary>
    public static readonly Vector2[] SlotOffsets =
    [
        new(-50f, 44f),
        new(-25f, 44f),
        new(0f, 44f),
        new(25f, 44f),
        new(50f, 44f)
    ];

    /// <summary>The colour of the symbol while it glows.</summary>
    public static readonly Vector4 Glow = new(6f, 6f, 6f, 1f);
    /// <summary>The colour of the symbol, normally.</summary>
    public static readonly Vector4 Normal = new(1f, 1f, 1f, 1f);
    /// <summary>The colour of the symbol while it goes.</summary>
    public static readonly Vector4 Clear = new(1f, 1f, 1f, 0f);

    /// <summary>What the player actually has up, in queue order.</summary>
    private readonly List<Elements> logical = [];

    /// <summary>The icons on screen, leaving ones included until they are gone.</summary>
    private readonly List<Icon> icons = [];
    /// <summary>The icons that are flying, fading or shrinking into a result or away.</summary>
    private readonly List<Icon> fliers = [];

    /// <summary>The symbols the icons stand for, in queue order.</summary>
    public IReadOnlyList<Elements> Elements => logical;

    /// <summary>True once there is nothing on screen at all.</summary>
    public bool IsEmpty => icons.Count == 0 && fliers.Count == 0;

    /// <summary>How many icons are not leaving, so how full the slots are.</summary>
    public int Staying
    {
        // Counts every icon not marked Removed, including growing ones and a sixth one Update has
        // not yet sent away. At and the slot layout count the same way.
        get
        {
            var staying = 0;
            foreach (Icon icon in icons)
            {
                staying += !icon.Removed ? 1 : 0;
            }
            return staying;
        }
    }

    /// <summary>Apply the changes that a placement made.</summary>
    /// <remarks>
    /// A single spell added to a full queue only shows for a moment in the
    /// middle and is otherwise ignored.
    /// </remarks>
    public void ApplyAll(IReadOnlyList<QueueChange> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // A lone add to a full queue never reaches logical, so Elements stays at five. Adds that
        // come with other changes all go through Apply, where a merge or cancel before them can
        // free a slot.
        if (changes is [QueueAdded added] && Staying >= Slots)
        {
            // It never counted, so nothing happens to it.
            if (icons.Count <= Slots)
            {
                // Skipped once more than five icons are on screen, so repeated adds to a full
                // queue don't stack at the centre. Removed keeps it out of Staying and At from the
                // start.
                icons.Add(new Icon(added.Element, Vector2.Zero) { NoSlot = true, Removed = true });
            }
            return;
        }
        foreach (QueueChange change in changes)
        {
            Apply(change);
        }
    }

    /// <summary>Apply one change that the queue made, in order.</summary>
    public void Apply(QueueChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        switch (change)
        {
            case QueueAdded added:
                {
                    logical.Add(added.Element);
                    // Counted before the icon is added, so n is the slot it takes: 0 in an empty
                    // queue, 4 for the fifth.
                    int n = Staying;
                    // At exactly Slots the icon still appears at the centre, as a NoSlot one that
                    // Update sends away. Beyond that no icon is made, though logical has already
                    // taken the element.
                    if (n > Slots)
                    {
                        break;
                    }
                    icons.Add(new Icon(added.Element, n < Slots ? SlotOffsets[n] : Vector2.Zero)
                    {
                        NoSlot = n >= Slots
                    });
                    break;
                }
            // Source and Target are positions among the staying icons when this change applies.
            // Fly marks what leaves as Removed, so later changes in the same list count without
            // it.
            case QueueMerged merged:
                Fly(merged.Source, merged.Target, merged.Result);
                // Fly works only on icons and Resolve only on logical, so neither sees the other's
                // changes.
                Resolve(merged.Source, merged.Target, merged.Result);
                break;
            case QueueCancelled cancelled:
                Fly(cancelled.Source, cancelled.Target, null);
                Resolve(cancelled.Source, cancelled.Target, null);
                break;
        }
    }

    /// <summary>Every cast has finished, however it ended, so everything on screen goes.</summary>
    /// <remarks>
    /// Shrinks and fades rather than vanishing.
    /// </remarks>
    public void ClearAll()
    {
        logical.Clear();
        foreach (Icon icon in icons.Concat(fliers))
        {
            // Assigned rather than combined, which drops Grow. Update tests Grow before Shrink, so
            // a growing icon would otherwise finish growing first.
            icon.Motion = Motion.Shrink | Motion.Fade;
            icon.Removed = true;
            // Cleared sends a flier down StepFlier's first branch, so it shrinks where it is
            // instead of finishing its flight.
            icon.Cleared = true;
        }
    }

    /// <summary>Move everything along, <paramref name="dt"/> being the time since the last update in seconds.</summary>
    public void Update(float dt)
    {
        // Frame-rate independent easing: each step closes ease of the remaining gap, leaving Ease
        // (0.25%) of it after one second. At dt = 1/60, ease is about 0.095. A negative dt gives
        // 0, so nothing moves.
        float ease = 1f - MathF.Pow(Ease, Math.Max(dt, 0f));
        // Counts the staying icons passed so far, so the staying ones close up behind any that
        // leave.
        int slot = 0;
        for (var i = 0; i < icons.Count; i++)
        {
            Icon icon = icons[i];
            StepColour(icon, ease);
            // New icons start at scale 0 with Grow | Glow and swell to GrowScale while glowing.
            // Only once Grow ends does the slot branch ease them back to 1.
            if ((icon.Motion & Motion.Grow) != 0)
            {
                Grow(icon, ease);
            }
            else if ((icon.Motion & Motion.Shrink) != 0)
            {
                icon.Scale = Toward(icon.Scale, Vector2.Zero, ease);
                // A scale length under about 0.32 counts as gone.
                if (icon.Scale.LengthSquared() < Close)
                {
                    // i-- keeps the next icon from being skipped. Fliers heading for this icon go
                    // with it, because their target is no longer drawn.
                    icons.RemoveAt(i--);
                    fliers.RemoveAll(flier => flier.Target == icon);
                    continue;
                }
            }
            else if (icon.NoSlot)
            {
                // A sixth spell: goes without ever taking a slot.
                icon.Motion = Motion.Shrink | Motion.Fade;
                // Reached only after Grow has ended, so the sixth spell first swells at the centre
                // like any new icon.
                icon.Removed = true;
            }
            else if (!icon.Removed)
            {
                // Math.Min keeps the index inside SlotOffsets if more than five icons are staying.
                icon.Offset = Toward(icon.Offset, SlotOffsets[Math.Min(slot, Slots - 1)], ease);
                icon.Scale = Toward(icon.Scale, Vector2.One, ease);
            }
            // Growing icons count too, so one keeps its place while still swelling.
            slot += !icon.Removed ? 1 : 0;
        }
        // Backwards, because StepFlier can remove the flier being stepped.
        for (var i = fliers.Count - 1; i >= 0; i--)
        {
            StepFlier(fliers[i], ease);
        }
    }

    /// <summary>Write what is on screen out, fliers included, for drawing.</summary>
    public void Write(List<QueueIcon> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        foreach (Icon icon in icons.Concat(fliers))
        {
            into.Add(new QueueIcon(icon.Element, icon.Offset, icon.Scale, icon.Colour));
        }
    }

    /// <summary>The position'th icon that is not leaving, so the one the queue calls position'th.</summary>
    private Icon? At(int position)
    {
        // Skips Removed icons, so positions match the queue's own. A position out of range,
        // negative included, gives null.
        var seen = 0;
        foreach (Icon icon in icons)
        {
            if (!icon.Removed && seen++ == position)
            {
                return icon;
            }
        }
        return null;
    }

    /// <summary>Start the two icons of a merge or a cancel moving towards each other.</summary>
    /// <param name="result">What they become, or <see langword="null"/> for a cancel, both going for good.</param>
    private void Fly(int source, int target, Elements? result)
    {
        Icon? from = At(source);
        if (from is null || At(target) is not { } into)
        {
            // Either missing only in a queue that changed underneath what was
            // put in the change, which should never happen. The source, if
            // still here, just goes.
            if (At(source) is { } here)
            {
                here.Motion = Motion.Shrink | Motion.Fade;
                here.Removed = true;
            }
            return;
        }
        // The source moves from icons to fliers: Update stops slotting it, and StepFlier steers it
        // from here.
        icons.Remove(from);
        from.Target = into;
        from.Result = result;
        from.Removed = true;
        fliers.Add(from);
        if (result is null)
        {
            // For a cancel the target stops taking a slot now, but it no longer eases to a slot
            // and waits until the flier arrives and shrinks it.
            into.Removed = true;
        }
    }

    /// <summary>Change and remove the logical elements when a merge or a cancel resolves.</summary>
    private void Resolve(int source, int target, Elements? result)
    {
        if (source < logical.Count && target < logical.Count)
        {
            if (result is { } element)
            {
                // The target is set before the source goes, so its index holds whichever of the
                // two comes first.
                logical[target] = element;
                logical.RemoveAt(source);
            }
            else
            {
                // The larger index goes first so the smaller stays valid: source 1 and target 3
                // removes 3, then 1.
                logical.RemoveAt(Math.Max(source, target));
                logical.RemoveAt(Math.Min(source, target));
            }
        }
        else if (target < logical.Count)
        {
            // The source is already gone, so only the target changes.
            if (result is { } element)
            {
                logical[target] = element;
            }
            else
            {
                logical.RemoveAt(target);
            }
        }
    }

    private void StepFlier(Icon flier, float ease)
    {
        StepColour(flier, ease);
        // A cleared flier just shrinks where it is, whatever else it was doing.
        if (flier.Cleared)
        {
            flier.Scale = Toward(flier.Scale, Vector2.Zero, ease);
            if (flier.Scale.LengthSquared() < Close)
            {
                fliers.Remove(flier);
            }
            return;
        }
        if ((flier.Motion & Motion.Grow) != 0)
        {
            Grow(flier, ease);
        }
        else if (!flier.Arrived && flier.Target is { } target)
        {
            // Chases the target's current offset, which may itself be easing into a new slot.
            flier.Offset = Toward(flier.Offset, target.Offset, ease);
            flier.Scale = Toward(flier.Scale, Vector2.One, ease);
            // A squared distance under 0.75, so within about 0.87 units, counts as arrived.
            if (Vector2.DistanceSquared(flier.Offset, target.Offset) < ClosePlace)
            {
                // With a result it glows on the target, which takes the
                // result, before fading; without one, it and the target
                // shrink into nothing instead.
                flier.Arrived = true;
                if (flier.Result is { } result)
                {
                    flier.Motion = Motion.Glow;
                    target.Element = result;
                }
                else
                {
                    flier.Motion = Motion.Glow | Motion.Shrink;
                    target.Motion = Motion.Shrink | Motion.Fade;
                }
            }
        }
        else if ((flier.Motion & Motion.Shrink) != 0)
        {
            flier.Scale = Toward(flier.Scale, Vector2.Zero, ease);
            if (flier.Scale.LengthSquared() < Close)
            {
                fliers.Remove(flier);
            }
        }
        else if ((flier.Motion & Motion.Glow) != 0 &&
                 Vector4.DistanceSquared(flier.Colour, Glow) < Close)
        {
            // Fading begins once the colour is within about 0.32 of Glow.
            flier.Motion = Motion.Fade;
        }
        else if ((flier.Motion & Motion.Fade) != 0 && flier.Colour.W < 0.05f)
        {
            // Gone once alpha is under 0.05, since the easing never reaches 0 exactly.
            fliers.Remove(flier);
        }
    }

    private static void StepColour(Icon icon, float ease)
    {
        // Glow wins over Fade; with neither, the colour eases back to Normal.
        icon.Colour = Toward(icon.Colour,
            (icon.Motion & Motion.Glow) != 0 ? Glow :
            (icon.Motion & Motion.Fade) != 0 ? Clear : Normal, ease);
    }

    private static void Grow(Icon icon, float ease)
    {
        icon.Scale = Toward(icon.Scale, new Vector2(GrowScale), ease);
        // Grow and Glow end together, so the icon stops glowing as it stops growing.
        if (Vector2.DistanceSquared(icon.Scale, new Vector2(GrowScale)) < Close)
        {
            icon.Motion &= ~(Motion.Grow | Motion.Glow);
        }
    }

    private static Vector2 Toward(Vector2 from, Vector2 to, float ease) => from + (to - from) * ease;
    private static Vector4 Toward(Vector4 from, Vector4 to, float ease) => from + (to - from) * ease;

    /// <summary>One icon, its place on screen and what it is doing.</summary>
    private sealed class Icon
    {
        /// <summary>
        /// Scale starts at zero and Colour at Clear, so every icon begins unseen and appears by
        /// growing and fading in.
        /// </summary>
        public Icon(Elements element, Vector2 offset)
        {
            Element = element;
            Offset = offset;
            Colour = Clear;
            Motion = Motion.Grow | Motion.Glow;
        }

        /// <summary>What it shows. A merge's result sets it when the flier arrives.</summary>
        public Elements Element { get; set; }
        public Vector2 Offset { get; set; }
        public Vector2 Scale { get; set; }
        public Vector4 Colour { get; set; }
        public Motion Motion { get; set; }

        /// <summary>Leaving, so it no longer takes a slot.</summary>
        public bool Removed { get; set; }

        /// <summary>A sixth spell: fades without ever being one of the five, so nothing below it moves up.</summary>
        public bool NoSlot { get; set; }

        /// <summary>The icon a merging or cancelling one flies to.</summary>
        public Icon? Target { get; set; }
        /// <summary>What the target becomes; <see langword="null"/> for a cancel.</summary>
        public Elements? Result { get; set; }

        /// <summary>
        /// Set once the flier reaches its target, after which it no longer chases it.
        /// </summary>
        public bool Arrived { get; set; }

        /// <summary>Everything has ended: this one goes and nothing replaces it.</summary>
        public bool Cleared { get; set; }
    }

    /// <summary>What one icon's animation is doing, sometimes more than one thing at once.</summary>
    [Flags]
    private enum Motion : byte
    {
        None = 0,
        Grow = 1,
        Glow = 2,
        Shrink = 4,
        Fade = 8
    }
}
