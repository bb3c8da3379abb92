namespace TelreLin.Content.Magicka;

/// <summary>
/// Five members are ints, three are flags, and the other thirteen are floats.
/// </summary>
public sealed record CharacterStats(float MaxHitpoints, int NumberOfHealthBars, bool Undying, float UndieTime, float UndieHitPoints, int HitTolerance, float KnockdownTolerance, int ScoreValue, int ExperienceValue, bool RewardOnKill, bool RewardOnOverkill, int Regeneration, float MaxPanic, float ZapModifier, float Length, float Radius, float Mass, float Speed, float TurnSpeed, float BleedRate, float StunTime);
