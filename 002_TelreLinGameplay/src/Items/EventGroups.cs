/*
 * Holds one weapon's event groups and fires those whose condition a given context meets. Fire
 * walks the groups in file order and asks IsMet about each one. It passes each event of a met
 * group, with the context's position, to the caller's run delegate and ORs the results together.
 * IsMet reads and updates two per-group arrays, activated and counts, which persist across calls,
 * so the same instance must be used from frame to frame.
 */
using System.Collections.Immutable;
using System.Numerics;
using TelreLin.Gameplay.Combat;

namespace TelreLin.Gameplay.Items;

/// <summary>The rules of one weapon, with the state that outlives a frame.</summary>
public sealed class EventGroups
{
    /// <summary>A weapon whose file names no events.</summary>
    public static EventGroups None { get; } = new([]);

    public EventGroups(IReadOnlyList<EventGroup> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);

        Groups = groups;
        activated = new bool[groups.Count];
        counts = new int[groups.Count];
        triggers = groups.Aggregate(EventTrigger.None, (all, g) => all | g.Condition.Trigger);
    }

    /// <summary>The groups, in the order the weapon's file gave them.</summary>
    public IReadOnlyList<EventGroup> Groups { get; }

    /// <summary>Whether there is anything to fire at all.</summary>
    public bool Any => Groups.Count > 0;

    /// <summary>Whether some group is waiting on <paramref name="trigger"/> at all.</summary>
    public bool Has(EventTrigger trigger) => (triggers & trigger) != 0;

    public DamageResult Fire(in EventContext context, Func<ItemEvent, Vector3?, DamageResult> run)
    {
        ArgumentNullException.ThrowIfNull(run);

        DamageResult result = DamageResult.None;

        for (int i = 0; i < Groups.Count; i++)
            if (IsMet(i, context))
                foreach (ItemEvent evt in Groups[i].Events)
                    result |= run(evt, context.Position);

        return result;
    }

    private bool IsMet(int group, in EventContext context)
    {
        EventCondition condition = Groups[group].Condition;
        EventTrigger met = context.Trigger & condition.Trigger;

        // A non-repeating group fires at most once. A repeating group is still marked, but the
        // flag is then ignored.
        if (met == EventTrigger.None || (activated[group] && !condition.Repeat))
            return false;

        for (int i = 0; i < 7; i++)
        {
            // Tests bit i of the met triggers, lowest first. The first bit whose test passes fires
            // the group, and a failing bit lets the next one be tried.
            EventTrigger trigger = (EventTrigger)((byte)(1 << i) & (byte)met);

            if (trigger is EventTrigger.Landed or EventTrigger.Hold
                || trigger == EventTrigger.Death || trigger == EventTrigger.OverKill)
            {
                activated[group] = true;
                return true;
            }

            if (trigger == EventTrigger.Collision && context.Threshold >= condition.Threshold)
            {
                activated[group] = true;
                return true;
            }

            if (trigger == EventTrigger.Damaged && context.HitPoints >= condition.HitPoints
                && (context.Elements & condition.Elements) != 0)
            {
                activated[group] = true;
                return true;
            }

            // Timer fires at whole multiples of condition.Time. With Time 2, a context time of 7
            // fires on three successive calls (counts 0→1, 1→2, 2→3), then waits for 8.
            if (trigger == EventTrigger.Timer && context.Time >= condition.Time * (counts[group] + 1))
            {
                counts[group]++;
                activated[group] = true;
                return true;
            }
        }

        return false;
    }

    private readonly bool[] activated;
    private readonly int[] counts;

    // The union of every group's trigger.
    private readonly EventTrigger triggers;
}
