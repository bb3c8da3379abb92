using System;
using System.Collections.Generic;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Buffs;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Navigation;

namespace TelreLin.Gameplay.Characters;

/// <summary>
/// Immutable stats shared by every character of one kind. A null Equipment or Auras list means
/// none. The constructor checks nothing, so Validate must run before the values are trusted.
/// </summary>
public sealed record CharacterTemplate(
    string Id,
    Factions Factions,
    float MaxHitPoints,
    float Length,
    float Radius,
    float Mass,
    float Speed,
    float TurnSpeed,
    ResistanceTable Resistances,
    int Regeneration = 0,
    int HitTolerance = 0,
    float KnockdownTolerance = 0f,
    float ZapModifier = 1f,
    float BleedRate = 0f,
    float StunTime = 0f,
    bool Undying = false,
    float UndieTime = 0f,
    float UndieHitPoints = 0f,
    bool IsEthereal = false,
    bool Flies = false,
    IReadOnlyList<EquipmentTemplate>? Equipment = null,
    float ModelScale = 1f,
    IReadOnlyList<Aura>? Auras = null,
    bool HasGibs = false,
    bool Fearless = false,
    bool Uncharmable = false,
    bool Nonslippery = false,
    AiProfile? Ai = null,
    bool CanSeeInvisible = false,
    NavMovement MoveAbilities = NavMovement.Default,
    float MaxPanic = 0f)
{
    /// <summary>Sentinel for <see cref="KnockdownTolerance"/> meaning "cannot be knocked
    /// down". Any other tolerance enables <see cref="CharacterStateKind.KnockedDown"/>.</summary>
    public const float NoKnockdown = 5000f;

    /// <summary>
    /// Struggle power against freeze-beam grapples (C# <c>myBreakFreeStrength</c>): each
    /// point chips shaft charge on holds and cuts the frozen straight-line speed penalty.
    /// Named <c>BreakFreeStrength</c> so it cannot be confused with the
    /// knockdown struggle mechanic.
    /// </summary>
    public float BreakFreeStrength { get; init; }

    /// <summary>Health bars shown over the character (C# <c>UI.cs</c> enemy-bar rule).
    /// Data-driven through the XML <c>IntProperty</c> overlay; defaults to 1.</summary>
    public int HealthBars { get; init; } = 1;

    /// <summary>
    /// Whether the model drips blood decals (C# XML <c>Bleeds</c>/<c>ClearsBlood</c>
    /// DecalType != None). The <see cref="BleedRate"/> fields carry the other applications
    /// of the same flag; treat this as authoritative for "does it bleed".
    /// </summary>
    public bool Bleeds { get; init; } = true;

    /// <summary>Per-animation sound cues from the C# XML <c>SoundFile</c> properties,
    /// played at each cue time while the animation is active. Empty for models without
    /// SoundFile properties.</summary>
    public IReadOnlyList<TemplateSound> Sounds { get; init; } = Array.Empty<TemplateSound>();

    /// <summary>Whether the template can enter
    /// <see cref="CharacterStateKind.KnockedDown"/> (a
    /// <see cref="KnockdownTolerance"/> other than <see cref="NoKnockdown"/>).</summary>
    public bool CanBeKnockedDown => KnockdownTolerance != NoKnockdown;

    internal void Validate()
    {
        // ResistancesFor returns or scales this table, so a null here would fail there instead.
        ArgumentNullException.ThrowIfNull(Resistances);
        // A null list is treated as empty, but a null entry throws with the list's name as the
        // parameter.
        foreach (var eq in Equipment ?? Array.Empty<EquipmentTemplate>())
        {
            ArgumentNullException.ThrowIfNull(eq, nameof(Equipment));
            eq.Validate();
        }

        foreach (var aura in Auras ?? Array.Empty<Aura>())
        {
            ArgumentNullException.ThrowIfNull(aura, nameof(Auras));
            aura.Validate();
        }

        // The negated comparison also rejects NaN, because NaN > 0 is false. IsFinite rejects
        // positive infinity. Zero is rejected too.
        if (!(MaxHitPoints > 0f) || !float.IsFinite(MaxHitPoints))
        {
            throw new ArgumentOutOfRangeException(nameof(MaxHitPoints), MaxHitPoints,
                "must be positive");
        }

        // ModelScale uses the same rule: 0, negative, NaN and infinity all fail.
        if (!(ModelScale > 0f) || !float.IsFinite(ModelScale))
        {
            throw new ArgumentOutOfRangeException(nameof(ModelScale), ModelScale,
                "must be positive");
        }

        // These fields only have to be finite. Zero and negative values pass. NoKnockdown (5000)
        // is finite, so a template that cannot be knocked down still passes.
        foreach (var (value, name) in new[]
        {
            (KnockdownTolerance, nameof(KnockdownTolerance)),
            (BleedRate, nameof(BleedRate)),
            (StunTime, nameof(StunTime)),
            (UndieTime, nameof(UndieTime)),
            (UndieHitPoints, nameof(UndieHitPoints)),
            (TurnSpeed, nameof(TurnSpeed)),
        })
        {
            // The exception reports the offending field by name and carries its value.
            if (!float.IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(name, value, "must be finite");
            }
        }
    }

    /// <summary>
    /// The <see cref="Resistances"/> as enemies use them: the enemy resistance
    /// formulas bake the party size in, so friendly characters are
    /// returned unchanged.
    /// </summary>
    public ResistanceTable ResistancesFor(int players) =>
        Factions.HasFlag(Factions.Friendly)
            ? Resistances
            : Resistances.ScaledForPlayers(players);
}
