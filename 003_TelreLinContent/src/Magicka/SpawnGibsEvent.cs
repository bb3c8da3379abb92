namespace TelreLin.Content.Magicka;

/// <summary>
/// Spawns gibs (pieces flying around after death) on the character sheet.
/// </summary>
public sealed record SpawnGibsEvent(int StartIndex, int EndIndex) : EventContent();
