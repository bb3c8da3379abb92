namespace TelreLin.Gameplay.Items;

/// <summary>An event that leaves a particle-system decal behind.</summary>
/// <param name="Decal">The decal set to emit.</param>
/// <param name="Scale">The decal's scale.</param>
public sealed record DecalEvent(string Decal, float Scale) : ItemEvent;
