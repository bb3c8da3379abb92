namespace TelreLin.Content.Magicka;

/// <summary>
/// The base of the ability shapes: the fields every ability carries.
/// </summary>
/// <param name="Cooldown">Recovery after the ability is cast.</param>
/// <param name="Target">The allowed cast targets.</param>
/// <param name="Fuzzy">The casting effect name.</param>
/// <param name="Animations">
/// The character animations one of which is picked when casting.
/// </param>
public abstract record AbilityContent(
  float Cooldown,
  AbilityTarget Target,
  string Fuzzy,
  IReadOnlyList<string> Animations);
