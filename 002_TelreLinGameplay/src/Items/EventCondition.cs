/*
 * Immutable record pairing an EventTrigger with optional parameters; Repeat defaults to true.
 */
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Items;

public sealed record EventCondition(EventTrigger Trigger, int HitPoints = 0, Elements Elements = Elements.None, float Threshold = 0.0f, float Time = 0.0f, bool Repeat = true);
