namespace TelreLin.Content.Magicka;

/// <summary>
/// Plays the overkill animation and kills the character by doing large amounts of damage.
/// </summary>
public sealed record OverkillEvent : EventContent;
