using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Items;

/// <summary>
/// The state a trigger runs under, with the position it runs at.
/// </summary>
public readonly record struct EventContext(
    EventTrigger Trigger,
    float Threshold = 0f,
    int HitPoints = 0,
    Elements Elements = Elements.None,
    float Time = 0f,
    Vector3? Position = null);
