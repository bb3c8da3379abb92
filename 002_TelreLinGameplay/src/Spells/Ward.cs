/*
 * Self-cast ward over the given elements, sized and timed by ShieldRules.
 */
namespace TelreLin.Gameplay.Spells;
public sealed record Ward(Elements Elements, float Radius, float Duration) : ShieldCast;
