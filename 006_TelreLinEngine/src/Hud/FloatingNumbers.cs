using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace TelreLin.Engine.Hud;

/// <summary>
/// Floating numbers: every change in a character's health is posted as a number rising from over its
/// head. A blow posts at once in <see cref="Damage"/>, and further blows add into it while it is still
/// held (<see cref="BlowLock"/>). Any other damage is tallied per status (burning, poisoned, bleeding) and
/// a heal on its own; the tallies are posted once a second, each in its own colour. Every character is
/// watched for as long as it is in the world; <see cref="Write"/> hands the numbers over each frame.
/// </summary>
public sealed class FloatingNumbers
{
    /// <summary>Damage's number — yellow.</summary>
    public static readonly Vector4 Damage = new(1f, 0.9f, 0f, 1f);

    /// <summary>Heal's number — green.</summary>
    public static readonly Vector4 Heal = new(0f, 1f, 0f, 1f);

    /// <summary>Burning's number — a bright orange-red (magnitudes past 1 bloom).</summary>
    public static readonly Vector4 Burning = new(1.8f, 0.6f, 0.4f, 1f);

    /// <summary>Poison's number — a bright yellow-green (magnitudes past 1 bloom).</summary>
    public static readonly Vector4 Poison = new(1f, 1.2f, 0f, 1f);

    /// <summary>Bleeding's number — a bright red (magnitudes past 1 bloom).</summary>
    public static readonly Vector4 Bleeding = new(1.25f, 0.125f, 0.063f, 1f);

    /// <summary>How long a blow's number is held over the character (seconds); blows landing meanwhile
    /// count into the same number.</summary>
    public const float BlowLock = 0.333f;

    /// <summary>How long a blow's number fades over once it is no longer held (seconds).</summary>
    public const float BlowLife = 2f / 5f;

    /// <summary>How often a character's tallies are posted (seconds).</summary>
    public const float TallyEvery = 1f;

    /// <summary>How long a tally's number fades over (seconds).</summary>
    public const float TallyLife = 7f / 10f;

    /// <summary>The number's extra scale at most, beyond the base — reached at twice
    /// <see cref="ScaleStep"/> health.</summary>
    public const float MaxScaleGain = 2f;

    /// <summary>The health per unit of extra scale.</summary>
    public const float ScaleStep = 1000f;

    /// <summary>The most numbers shown at once; past it new ones are dropped.</summary>
    public const int MaxShown = 1024;

    /// <summary>
    /// Keyed by reference, so each character instance is watched on its own, whatever its equality
    /// says.
    /// </summary>
    private readonly Dictionary<Character, Watch> watched = new(ReferenceEqualityComparer.Instance);
    private readonly List<Shown> shown = [];

    // Per update: the characters gone from the world (so their watch goes), and who is still in it (so the
    // ones gone can be found).
    private readonly List<Character> gone = [];
    private readonly HashSet<Character> seen = new(ReferenceEqualityComparer.Instance);

    /// <summary>How many there are.</summary>
    public int Count => shown.Count;

    /// <summary>Read the world: how each character's health has changed since the last update, posting
    /// blows at once and tallying the rest until its second comes round. Characters no longer in the world
    /// are forgotten, and expired numbers go in the same pass. Between these updates, <see cref="Write"/>
    /// hands the numbers over, as they are now.</summary>
    public void Update(float dt, IEnumerable<Character> characters, bool inCutscene)
    {
        ArgumentNullException.ThrowIfNull(characters);

        seen.Clear();

        foreach (var character in characters)
        {
            seen.Add(character);

            // A character's first sighting only records its baseline, so it posts nothing for the
            // health it arrives with.
            if (!watched.TryGetValue(character, out var watch))
            {
                watched[character] = new(character.HitPoints, character.BlowsTaken);
                continue;
            }

            var delta = character.HitPoints - watch.Health;
            // Any change in the blow count counts as a blow, not only a rise.
            var blown = character.BlowsTaken != watch.Blows;

            // The baseline moves every update, so each change is counted once.
            watch.Health = character.HitPoints;
            watch.Blows = character.BlowsTaken;

            // A blow posts at once; damage under a status goes to that status's tally; a heal to its own.
            if (delta < 0f && blown)
            {
                // The whole loss since the last update goes into the blow, including any status
                // damage in the same tick.
                Blow(character, watch, -delta);
            }
            else if (delta < 0f && StatusKind(character) is { } status)
            {
                // Damage with no blow and none of the three statuses goes into no tally.
                watch.Tally[(int)status] += -delta;
            }
            else if (delta > 0f)
            {
                watch.Tally[(int)Kind.Heal] += delta;
            }

            watch.Clock += dt;

            if (watch.Clock >= TallyEvery)
            {
                // The clock is reset to zero rather than reduced by TallyEvery, so the time past
                // the second is dropped.
                watch.Clock = 0f;
                Flush(character, watch, inCutscene);
            }
        }

        // The characters that have gone take their watch with them; their numbers stay where they stand.
        gone.Clear();

        // The gone characters are collected first, because removing from watched while enumerating
        // its keys would throw.
        foreach (var character in watched.Keys)
        {
            if (!seen.Contains(character))
            {
                gone.Add(character);
            }
        }

        foreach (var character in gone)
        {
            watched.Remove(character);
        }

        // Held numbers follow their character; the rest fade and go once their life runs out.
        for (var i = shown.Count - 1; i >= 0; i--)
        {
            // Shown is a class, so changes made through number land on the listed entry.
            var number = shown[i];

            // A held number's life does not run, so a blow stays up for 0.333 s held plus 0.4 s
            // fading.
            if (number.Locked > 0f)
            {
                number.Locked -= dt;

                if (number.Follow is { } character)
                {
                    number.At = Head(character);
                }
            }
            else
            {
                number.Left = number.Left - dt;

                if (number.Left <= 0f)
                {
                    // Walking backwards keeps RemoveAt from skipping the next entry.
                    shown.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>Forget every number.</summary>
    public void Clear()
    {
        // With the watches gone, the next Update takes every character as new and posts nothing
        // for changes made before it.
        watched.Clear();
        shown.Clear();
    }

    /// <summary>The numbers for this frame: every one whose rounded value is at least 1.</summary>
    public void Write(List<FloatingNumber> into)
    {
        ArgumentNullException.ThrowIfNull(into);

        foreach (var number in shown)
        {
            // A number that rounds below 1 is skipped here but is still kept and aged in Update.
            var value = MathF.Round(MathF.Abs(number.Value));

            if (value < 1f)
            {
                continue;
            }

            // Heals are stored negative, so a negative value reads "+N"; damage reads without a
            // sign.
            var text = (number.Value < 0f ? "+" : "") + value.ToString(CultureInfo.InvariantCulture);
            // The base is 0.5: a value of 500 gives 0.75, and 2000 or more gives the cap of 1.5.
            var scale = (1f + MathF.Min(MaxScaleGain, value / ScaleStep)) * 0.5f;
            // Alpha stays near 1 for most of the life: at half the life left it is 1 - 0.5^5,
            // about 0.97. A held number reads 1.
            var alpha = 1f - MathF.Pow(1f - Math.Clamp(number.Left / number.Life, 0f, 1f), 5f);

            into.Add(new(number.At, text, number.Colour, scale, alpha));
        }
    }

    /// <summary>Where a character's numbers rise from: over its head (its position raised by half its
    /// length and its radius).</summary>
    public static Vector3 Head(Character character)
    {
        ArgumentNullException.ThrowIfNull(character);

        return character.Position + Vector3.UnitY * (character.Template.Length / 2f + character.Template.Radius);
    }

    private void Blow(Character character, Watch watch, float amount)
    {
        // Later blows add in only while the earlier number is held, changing the shown entry in
        // place; after that a new number starts.
        if (watch.Blow is { Locked: > 0f } blow)
        {
            blow.Value += amount;
        }
        else
        {
            watch.Blow = new(character, Head(character), amount, Damage, BlowLife, BlowLock);
            Show(watch.Blow);
        }
    }

    // Post whatever the character's second counted for, each kind in its own colour, at the character's
    // head; a heal reads negated (so "+N") and is not posted during a cutscene. Every tally is reset.
    private void Flush(Character character, Watch watch, bool inCutscene)
    {
        for (var kind = 0; kind < watch.Tally.Length; kind++)
        {
            var total = watch.Tally[kind];

            // A total under 0.5 would round to 0 in Write. Such a total, and any heal during a
            // cutscene, is reset below rather than carried over.
            if (total >= 0.5f && !(kind == (int)Kind.Heal && inCutscene))
            {
                var colour = (Kind)kind switch
                {
                    Kind.Burning => Burning,
                    Kind.Poison => Poison,
                    Kind.Bleeding => Bleeding,
                    _ => Heal,
                };

                // A tally number has no character to follow and no hold, so it stays where it was
                // posted and starts fading at the next Update.
                Show(new(null, Head(character), kind == (int)Kind.Heal ? -total : total, colour, TallyLife, 0f));
            }

            watch.Tally[kind] = 0f;
        }
    }

    // Past the cap a new number is dropped.
    private void Show(Shown number)
    {
        if (shown.Count < MaxShown)
        {
            shown.Add(number);
        }
    }

    // Which status's tally damage goes to: burning first, then poison, then bleeding; none if the
    // character has none of them.
    private static Kind? StatusKind(Character character)
    {
        if (character.Statuses.Has(StatusEffects.Burning))
        {
            return Kind.Burning;
        }

        if (character.Statuses.Has(StatusEffects.Poisoned))
        {
            return Kind.Poison;
        }

        if (character.Statuses.Has(StatusEffects.Bleeding))
        {
            return Kind.Bleeding;
        }

        return null;
    }

    // What each of a character's tallies is about: one of the statuses, or a heal.
    private enum Kind : byte { Burning, Poison, Bleeding, Heal, }

    private sealed class Watch(float health, int blows)
    {
        /// <summary>What health read at the last update.</summary>
        public float Health { get; set; } = health;

        /// <summary>The count of blows the character had taken at then.</summary>
        public int Blows { get; set; } = blows;

        /// <summary>What each kind has counted since the tallies were last posted.</summary>
        public float[] Tally { get; } = new float[4];

        /// <summary>How long since the tallies were last posted.</summary>
        public float Clock { get; set; }

        /// <summary>The number the last blow posted, which later blows add into while it is held.</summary>
        public Shown? Blow { get; set; }
    }

    private sealed class Shown(Character? follow, Vector3 at, float value, Vector4 colour, float life, float locked)
    {
        /// <summary>The character the number follows while it is held — a blow's only.</summary>
        public Character? Follow { get; set; } = follow;

        public Vector3 At { get; set; } = at;

        public float Value { get; set; } = value;

        public Vector4 Colour { get; } = colour;

        public float Life { get; } = life;

        public float Left { get; set; } = life;

        public float Locked { get; set; } = locked;
    }
}
