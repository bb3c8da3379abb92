using System;
using System.Collections.Generic;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Combat;

/// <summary>
/// The nine statuses a character carries, in <see cref="StatusEffects"/> bit order.
/// Every operation returns a new set together with what happened, and <see cref="Empty"/> is the
/// status-less character: the same code runs for both.
/// </summary>
public sealed class StatusSet
{
    /// <summary>
    /// How long someone sits Drying after fire meets water or cold.
    /// </summary>
    public const float DryingTime = 0.9f;

    /// <summary>
    /// The most a status ever reaches.
    /// </summary>
    public const float MaxMagnitude = 3f;

    // One status per slot, in `StatusEffects` bit order.
    private readonly StatusEffect[] slots;

    /// <summary>
    /// The status-less character: every transition takes this as its starting point, so a clean
    /// character is handled exactly like one already carrying something.
    /// </summary>
    public static StatusSet Empty { get; } = new(new StatusEffect[StatusEffect.Count], 0f);

    private StatusSet(StatusEffect[] slots, float dryTimer)
    {
        // The array is kept as passed, not copied: every caller hands over a fresh array and never
        // writes to it again, which keeps each set unchanged once built.
        this.slots = slots;
        this.DryTimer = dryTimer;
        // Only active slots add their bit, so a slot reset to default drops out of Active.
        foreach (var slot in slots)
            this.Active |= slot.IsActive ? slot.Type : StatusEffects.None;
    }

    /// <summary>
    /// Which statuses are present.
    /// </summary>
    public StatusEffects Active { get; }

    /// <summary>
    /// Seconds of Drying left.
    /// </summary>
    public float DryTimer { get; }

    public bool IsDrying => this.DryTimer > 0f;

    /// <summary>
    /// The status of this kind, or the no-effect status when absent, so callers never branch on
    /// presence before reading what is there.
    /// </summary>
    public StatusEffect this[StatusEffects type] => this.slots[StatusEffect.Index(type)];

    /// <summary>Whether the status is there.</summary>
    public bool Has(StatusEffects type) => (this.Active & type) == type && type != StatusEffects.None;

    /// <summary>
    /// Whether regeneration is switched off: burning people and poisoned people heal neither
    /// wounds nor magicka.
    /// </summary>
    public bool BlocksRegeneration => (this.Active & (StatusEffects.Burning | StatusEffects.Poisoned)) != 0;

    /// <summary>
    /// The speed multiplier cold puts on movement.
    /// </summary>
    public float ColdSlowdown =>
        this.Has(StatusEffects.Cold)
            ? 0.333f + 0.667f * MathF.Pow(0.001f, this[StatusEffects.Cold].Magnitude)
            : 1f;

    /// <summary>
    /// The multiplier on this character's own movement speed this frame.
    /// </summary>
    public float SpeedFactor(bool inCutscene = false) => this.SpeedCap(inCutscene) ?? 1f;

    /// <summary>
    /// The multiplier the movement code caps the speed target at, or null when nothing caps it.
    /// </summary>
    public float? SpeedCap(bool inCutscene = false)
    {
        // Cold alone gives 0.333 + 0.667 * 0.001^m: magnitude 1 gives about 0.334, magnitude 0.5
        // about 0.354. Poison can only lower this to 0.5, so a strong cold is not raised by it.
        var cap = this.Has(StatusEffects.Cold) ? this.ColdSlowdown : (float?)null;

        // Poison halves the speed, except during a cutscene.
        if (this.Has(StatusEffects.Poisoned) && !inCutscene)
            cap = MathF.Min(cap ?? 1f, 0.5f);

        // Null means uncapped, which SpeedFactor reads as 1.
        return cap;
    }

    /// <summary>
    /// A fire hit on a greased character burns for twice as much.
    /// </summary>
    public StatusDamage Amplify(StatusDamage damage) =>
        (damage.Element & Elements.Fire) != 0 && this.Has(StatusEffects.Greased)
            ? damage with { Amount = damage.Amount * 2f }
            : damage;

    /// <summary>
    /// Takes the given magnitude off the poison; a poison that runs out is gone.
    /// </summary>
    public StatusSet ThinPoison(float magnitude)
    {
        // Edits go into a copy, so this set stays as it was.
        var slots = this.Copy();
        ref var poison = ref slots[StatusEffect.Index(StatusEffects.Poisoned)];
        poison = poison with { Magnitude = poison.Magnitude - magnitude };
        // A poison thinned to nothing is reset so it leaves Active.
        if (!poison.IsActive)
            poison = default;

        return new StatusSet(slots, this.DryTimer);
    }

    /// <summary>
    /// The set with one status's magnitude multiplied, a multiplier that is practically zero
    /// taken as zero.
    /// </summary>
    public StatusSet Scaled(StatusEffects type, float multiplier)
    {
        var slots = this.Copy();
        ref var effect = ref slots[StatusEffect.Index(type)];

        // The cut-off is 1e-6, much wider than IsZero's. A multiplier of 1e-7 zeroes the status.
        effect = effect with { Magnitude = MathF.Abs(multiplier) < 1e-6f ? 0f : effect.Magnitude * multiplier };
        if (!effect.IsActive)
            effect = default;

        return new StatusSet(slots, this.DryTimer);
    }

    /// <summary>
    /// The same set with the listed statuses lifted outright.
    /// </summary>
    public StatusSet Without(StatusEffects types)
    {
        var slots = this.Copy();
        for (var i = 0; i < slots.Length; i++)
        {
            // Any slot sharing a bit with the mask is lifted; None lifts nothing.
            if ((slots[i].Type & types) != 0)
                slots[i] = default;
        }

        return new StatusSet(slots, this.DryTimer);
    }

    /// <summary>The set with every status gone.</summary>
    public StatusSet Cleared() => new(new StatusEffect[StatusEffect.Count], this.DryTimer);

    /// <summary>
    /// Advances the statuses by a time step: each one wears down by its own rule, and what deals
    /// damage adds to a rest that is paid out in whole points.
    /// </summary>
    public StatusTick Update(float dt, float hitPoints, float maxHitPoints)
    {
        // Zero, negative, NaN and infinite steps are rejected before anything is copied.
        if (dt <= 0f || !float.IsFinite(dt))
            throw new ArgumentOutOfRangeException(nameof(dt), dt, "the time step must be positive");

        var slots = this.Copy();
        var damage = new List<StatusDamage>();
        for (var i = 0; i < slots.Length; i++)
        {
            if (!slots[i].IsActive)
                continue;

            // At or above max hit points counts as full health.
            var (slot, dealt) = Tick(slots[i], dt, hitPoints >= maxHitPoints);
            slots[i] = slot.IsActive ? slot : default;
            if (dealt is { } hit)
                damage.Add(hit);
        }

        // The drying timer runs down with the same step and stops at zero.
        return new StatusTick(new StatusSet(slots, Math.Max(0f, this.DryTimer - dt)), damage);
    }

    private static (StatusEffect Slot, StatusDamage? Damage) Tick(StatusEffect status, float dt, bool fullHealth)
    {
        var magnitude = status.Magnitude;
        var dps = status.Dps;
        var rest = status.DamageRest;

        switch (status.Type)
        {
            case StatusEffects.Burning:
                // The cap comes before the decay of 0.2 per second, so a burn of 3 lasts 15 s. Dps
                // grows 25% per second but never past 500 per point of magnitude: dps 100 at dt
                // 0.1 becomes 102.5.
                magnitude = MathF.Min(magnitude, 3f) - 0.2f * dt;
                dps = MathF.Min(dps + 0.25f * dps * dt, 500f * magnitude);
                rest += dps * dt;
                break;
            case StatusEffects.Cold:
                // The decay comes before the cap here, so a magnitude above 3 drops straight to 3.
                // From 3, cold lasts 30 s.
                magnitude = MathF.Min(magnitude - 0.1f * dt, 3f);
                break;
            case StatusEffects.Wet: // capped rather than dwindling
                magnitude = MathF.Min(magnitude, 1f);
                break;
            case StatusEffects.Frozen:
                // A fresh freeze of 1 thaws on its own in 4 s.
                magnitude = MathF.Min(magnitude, 3f) - 0.25f * dt;
                break;
            case StatusEffects.Poisoned:
                // Only an expiring poison wears down, at 1 per second. Its damage scales with
                // magnitude: dps 10 at magnitude 0.5 over 1 s adds 5.
                magnitude = status.Expires ? magnitude - dt : MathF.Min(magnitude, 1f);
                rest += dps * magnitude * dt;
                break;
            case StatusEffects.Healing:
                rest += dps * dt;
                // At full health the magnitude becomes dt - dt, zero, ending the heal. The heal
                // still added its rest for this step first.
                magnitude = (fullHealth ? dt : MathF.Min(magnitude, 3f)) - dt;
                break;
            case StatusEffects.Steamed:
                // Capped at 1 and losing 1 per second, steam lasts at most a second.
                magnitude = MathF.Min(1f, magnitude) - dt;
                break;
            case StatusEffects.Bleeding:
                // A bleed that does not expire never wears down.
                magnitude -= status.Expires ? dt : 0f;
                rest += dps * dt;
                break;
        }

        // Truncation goes toward zero: a rest of 2.7 deals 2 and keeps 0.7, and -1.5 deals -1 and
        // keeps -0.5.
        var dealt = MathF.Truncate(rest);
        var slot = status with { Magnitude = magnitude, Dps = dps, DamageRest = rest - dealt };
        return (slot, dealt == 0f ? null : new StatusDamage(dealt, DamageElement(status.Type)));
    }

    /// <summary>The element a status's own damage is dealt as.</summary>
    private static Elements DamageElement(StatusEffects type) => type switch
    {
        StatusEffects.Burning => Elements.Fire,
        StatusEffects.Poisoned => Elements.Poison,
        StatusEffects.Healing => Elements.Life,
        _ => Elements.Earth,
    };

    private StatusEffect[] Copy() => (StatusEffect[])this.slots.Clone();

    /// <summary>
    /// Takes a spell hit on top of what is already there: clashing statuses cancel out and
    /// some statuses turn into others.
    /// </summary>
    public StatusChange Add(StatusEffect effect, Defences defences)
    {
        ArgumentNullException.ThrowIfNull(defences);
        // Called for its checks only; the index is unused.
        StatusEffect.Index(effect.Type);
        StatusEffect.Finite(effect.Dps, nameof(effect));
        StatusEffect.Finite(effect.Magnitude, nameof(effect));
        StatusEffect.Finite(effect.DamageRest, nameof(effect));
        // An inactive effect leaves the set as it is.
        if (!effect.IsActive)
            return new StatusChange(this, StatusOutcome.None); // nothing to take hold

        // The copy takes the edits, while `this` is passed along so the rules can still read the
        // drying state from before the hit.
        var change = new Change(this.Copy(), this.DryTimer, this);

        // Any other kind takes hold with no transition.
        var (held, cleared, interrupts) = effect.Type switch
        {
            StatusEffects.Burning => change.Burning(ref effect, defences),
            StatusEffects.Cold => change.Cold(ref effect, defences),
            StatusEffects.Wet => change.Wet(ref effect, defences),
            StatusEffects.Greased => change.Greased(ref effect, defences),
            StatusEffects.Steamed => change.Resisted(ref effect, defences, Elements.Steam, StatusEffects.Cold),
            StatusEffects.Poisoned => change.Resisted(ref effect, defences, Elements.Poison),
            StatusEffects.Healing => change.Resisted(ref effect, defences, Elements.Life, StatusEffects.Poisoned | StatusEffects.Bleeding),
            _ => (false, false, false),
        };

        // A held or cleared hit adds nothing. Otherwise the arriving status merges into its slot.
        if (!held && !cleared)
        {
            ref var slot = ref change.Slots[StatusEffect.Index(effect.Type)];
            slot = slot + effect;

            if (!slot.IsActive)
                slot = default;
        }

        // Held wins over cleared. A hit spent on a transition is reported Refused even though the
        // set changed.
        var outcome = held ? StatusOutcome.Refused : (cleared ? StatusOutcome.None : StatusOutcome.Applied);
        return new StatusChange(new StatusSet(change.Slots, change.DryTimer), outcome, interrupts);
    }

    /// <summary>
    /// float.Epsilon is the smallest positive float, so only zero and negative zero count here.
    /// </summary>
    private static bool IsZero(float value) => MathF.Abs(value) < float.Epsilon;

    /// <summary>
    /// One hit's worth of editing: the slots copy statuses are written into, the drying timer,
    /// and the character as it was before the hit.
    /// </summary>
    private sealed class Change(StatusEffect[] slots, float dryTimer, StatusSet before)
    {
        public StatusEffect[] Slots { get; } = slots;

        public float DryTimer { get; private set; } = dryTimer;

        private bool Has(StatusEffects type) => this.Slots[StatusEffect.Index(type)].IsActive;

        private void Remove(StatusEffects types)
        {
            for (var i = 0; i < this.Slots.Length; i++)
            {
                // Bit i lifts slot i, so this relies on slots being in StatusEffects bit order.
                if (((int)types & (1 << i)) != 0)
                    this.Slots[i] = default;
            }
        }

        private void StartDrying(bool restart)
        {
            // Without a restart, a timer already running is not extended.
            if (restart || this.DryTimer <= 0)
                this.DryTimer = DryingTime;
        }

        /// <summary>
        /// Fire takes cold and wet off, thaws frozen, blazes up on grease, and what gets through
        /// fire's defences burns.
        /// </summary>
        public (bool Held, bool Cleared, bool Interrupts) Burning(ref StatusEffect effect, Defences defences)
        {
            var interrupted = false;

            if (this.Has(StatusEffects.Cold)) // fire melts cold off
            {
                this.Remove(StatusEffects.Cold);
                interrupted = true;
            }

            // Wet and frozen are exclusive here: a wet, frozen character dries but stays frozen on
            // this hit.
            if (this.Has(StatusEffects.Wet))
            {
                this.Remove(StatusEffects.Wet);
                this.StartDrying(restart: false);
                interrupted = true;
            }
            else if (this.Has(StatusEffects.Frozen))
            {
                ref var frozen = ref this.Slots[StatusEffect.Index(StatusEffects.Frozen)];
                // Fire magnitude melts the freeze: frozen 1 hit by fire 0.4 leaves 0.6.
                frozen = frozen with { Magnitude = frozen.Magnitude - effect.Magnitude };
                if (!frozen.IsActive)
                {
                    frozen = default;
                    this.StartDrying(restart: false);
                }
                interrupted = true;
            }

            if (this.Has(StatusEffects.Greased))
            {
                // The quadrupling comes before fire defences: dps 10 becomes 40, plus a defence
                // dps of 5 gives 45, and a factor of 0.5 leaves 22.5.
                effect = effect with { Dps = effect.Dps * 4f }; // the greased burn blazes up
                this.Remove(StatusEffects.Greased);
            }

            var (magnitude, dps) = defences.ForStatus(Elements.Fire);
            // Unlike Resist, fire's defence factor scales the dps and leaves the magnitude alone.
            effect = effect with { Dps = (effect.Dps + dps) * magnitude };
            // Held is whether fire met cold, wet or frozen. The burn is then spent on them and
            // never takes hold.
            return (interrupted, IsZero(effect.Dps) || IsZero(effect.Magnitude) || defences.ForbidsStatus(Elements.Fire), false);
        }

        /// <summary>
        /// Cold puts out burning, freezes the wet, and a cold hit on an already-frozen character
        /// refreshes the freeze.
        /// </summary>
        public (bool Held, bool Cleared, bool Interrupts) Cold(ref StatusEffect effect, Defences defences)
        {
            var interrupted = false;

            // A character still drying from before the hit interrupts the cast too, so the cold is
            // refused.
            if (this.Has(StatusEffects.Burning) || before.IsDrying)
            {
                if (this.Has(StatusEffects.Burning))
                {
                    this.Remove(StatusEffects.Burning);
                    // Cold putting out a fire restarts drying in full.
                    this.StartDrying(restart: true);
                }
                interrupted = true;
            }

            // Frozen starts at magnitude 1 with no dps, ignoring cold resistance. The arriving
            // cold itself is never added.
            if (this.Has(StatusEffects.Wet) && !defences.ForbidsStatus(Elements.Ice))
            {
                this.Remove(StatusEffects.Wet | StatusEffects.Cold);
                this.Slots[StatusEffect.Index(StatusEffects.Frozen)] = StatusEffect.Create(StatusEffects.Frozen, 0f, 1f, expires: false);
                return (true, false, true);
            }

            if (this.Has(StatusEffects.Frozen))
            {
                ref var frozen = ref this.Slots[StatusEffect.Index(StatusEffects.Frozen)];
                // A repeat cold resets the freeze to 1 rather than adding to it.
                frozen = frozen with { Magnitude = 1f };
                return (true, false, false);
            }

            Resist(ref effect, defences, Elements.Cold);
            return (interrupted, IsZero(effect.Magnitude) || defences.ForbidsStatus(Elements.Cold), false);
        }

        /// <summary>
        /// Water puts out burning and takes grease away with it.
        /// </summary>
        public (bool Held, bool Cleared, bool Interrupts) Wet(ref StatusEffect effect, Defences defences)
        {
            var interrupted = false;
            if (this.Has(StatusEffects.Burning) || before.IsDrying)
            {
                if (this.Has(StatusEffects.Burning))
                    this.StartDrying(restart: true);

                this.Remove(StatusEffects.Burning);
                interrupted = true;
            }

            // Grease washes off even when the water itself is refused.
            this.Remove(StatusEffects.Greased);
            Resist(ref effect, defences, Elements.Water);
            return (interrupted, IsZero(effect.Magnitude) || defences.ForbidsStatus(Elements.Water), false);
        }

        /// <summary>
        /// Grease takes the water's place, resisted as water.
        /// </summary>
        public (bool Held, bool Cleared, bool Interrupts) Greased(ref StatusEffect effect, Defences defences)
        {
            this.Remove(StatusEffects.Wet);
            Resist(ref effect, defences, Elements.Water);
            return (false, IsZero(effect.Dps) || IsZero(effect.Magnitude), false);
        }

        /// <summary>
        /// Lifts the given statuses and resists the arriving one by its element.
        /// </summary>
        public (bool Held, bool Cleared, bool Interrupts) Resisted(ref StatusEffect effect, Defences defences, Elements element, StatusEffects removes = StatusEffects.None)
        {
            // These are lifted even when the arriving status is resisted to nothing.
            this.Remove(removes);
            Resist(ref effect, defences, element);
            return (false, IsZero(effect.Dps) || IsZero(effect.Magnitude) || defences.ForbidsStatus(element), false);
        }

        /// <summary>Applies the element's resistance to an arriving status.</summary>
        private static void Resist(ref StatusEffect effect, Defences defences, Elements element)
        {
            // Defence dps adds while the magnitude factor multiplies: magnitude 2 under a factor
            // of 0.5 arrives as 1.
            var (magnitude, dps) = defences.ForStatus(element);
            effect = effect with
            {
                Dps = effect.Dps + dps,
                Magnitude = effect.Magnitude * magnitude,
            };
        }
    }
}

/// <summary>What a hit did to a character's statuses.</summary>
/// <param name="Set">What the character has now - every transition yields a new set.</param>
/// <param name="Outcome">What the hit reported back.</param>
/// <param name="InterruptsCast">Whether the change interrupts the character's casting.</param>
public sealed record StatusChange(StatusSet Set, StatusOutcome Outcome, bool InterruptsCast = false);

/// <summary>
/// What time did to a character's statuses and health.
/// </summary>
/// <param name="Set">What the character has now.</param>
/// <param name="Damage">The damage the statuses dealt this step.</param>
public sealed record StatusTick(StatusSet Set, IReadOnlyList<StatusDamage> Damage);
