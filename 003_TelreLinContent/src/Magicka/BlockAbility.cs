namespace TelreLin.Content.Magicka;

/// <summary>
/// A <c>block</c> ability: the frontal defensive shield.
/// </summary>
/// <param name="Arc">The shield's cone.</param>
/// <param name="Shield">The shield value.</param>
public sealed record BlockAbility(
  float Cooldown,
  AbilityTarget Target,
  string Fuzzy,
  IReadOnlyList<string> Animations,
  float Arc,
  int Shield) : AbilityContent(Cooldown, Target, Fuzzy, Animations);
