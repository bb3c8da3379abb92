namespace TelreLin.Content.Levels;

/// <summary>An item attached to a character.</summary>
public sealed record AvatarItem(string Item, string Bone);
