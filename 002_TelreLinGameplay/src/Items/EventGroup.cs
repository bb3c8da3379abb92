/*
 * Checks that a condition and each of its events carry finite numbers and non-null references
 * before the rules act on them. It throws ArgumentOutOfRangeException at the first bad value, so a
 * group either passes whole or is refused.
 */
using System.Numerics;
using TelreLin.Gameplay.Combat;

namespace TelreLin.Gameplay.Items;

/// <summary>One condition and the events it fires.</summary>
public sealed record EventGroup(EventCondition Condition, IReadOnlyList<ItemEvent> Events)
{
    // Events of an unknown type pass as long as they are not null.
    public void Validate()
    {
        ArgumentNullException.ThrowIfNull(Condition);
        ArgumentNullException.ThrowIfNull(Events);

        // Only the threshold and time are checked here, because EventGroups.IsMet compares against
        // them with >=, and a NaN would make those comparisons always false.
        if (!float.IsFinite(Condition.Threshold) || !float.IsFinite(Condition.Time))
            throw new ArgumentOutOfRangeException(nameof(Condition), Condition,
                "thresholds must be finite");

        foreach (ItemEvent evt in Events)
        {
            // Each known type checks its own numbers. Radii must also be non-negative and finite,
            // and a BlastEvent checks every entry of its damage list.
            bool ok = evt switch
            {
                DamageEvent d => float.IsFinite(d.Damage.Amount) && float.IsFinite(d.Damage.Magnitude),
                DamageOwnerEvent d => float.IsFinite(d.Damage.Amount) && float.IsFinite(d.Damage.Magnitude),
                SplashEvent s => float.IsFinite(s.Damage.Amount) && float.IsFinite(s.Damage.Magnitude)
                              && s.Radius >= 0f && float.IsFinite(s.Radius),
                SoundEvent s => s.Cue is not null && float.IsFinite(s.Magnitude),
                EffectEvent e => e.Effect is not null,
                BlastEvent b => b.Damage is not null && b.Damage.All(d => float.IsFinite(d.Amount) && float.IsFinite(d.Magnitude))
                             && b.Radius >= 0f && float.IsFinite(b.Radius),
                DecalEvent d => d.Decal is not null && float.IsFinite(d.Scale),
                CameraShakeEvent c => float.IsFinite(c.Time) && float.IsFinite(c.Magnitude),
                _ => evt is not null,
            };

            if (!ok)
                throw new ArgumentOutOfRangeException(nameof(Events), evt,
                    "an event the rules cannot act on");
        }
    }
}
