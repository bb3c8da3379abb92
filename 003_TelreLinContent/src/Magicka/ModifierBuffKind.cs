namespace TelreLin.Content.Magicka;

/// <summary>
/// What a <see cref="ModifierBuff"/> changes. The values are the buff type bytes that carry them,
/// 6 to 8, since the reader casts the type byte to this.
/// </summary>
public enum ModifierBuffKind : byte
{
    Health = 6,
    Magicka = 7,
    MoveSpeed = 8,
}
