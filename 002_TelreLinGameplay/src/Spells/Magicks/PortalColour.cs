/*
 * Two portal colours; Blue is 0, so an unset field reads as Blue.
 */
namespace TelreLin.Gameplay.Spells.Magicks;

public enum PortalColour
{
    Blue,
    Orange
}
