/*
 * Three patterns numbered 0 to 2; Facing is 0 and so the default.
 */
namespace TelreLin.Gameplay.Spells;

public enum LightningPattern
{
    Facing,
    Circle,
    Self
}
