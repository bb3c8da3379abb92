using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Combat;

/// <summary>
/// One character's resistance to a single element (entities.h:294-360) – for
/// damage and statuses – or a temporary add-on that covers more than one.
/// <see cref="StatusResistance"/> forbids the element's statuses.
/// </summary>
public readonly record struct Resistance(
    Elements Against,
    float Multiplier = 1f,
    float Modifier = 0f,
    bool StatusResistance = false);
