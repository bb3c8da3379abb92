/*
 * Maps a spell type to a new effect instance of its own kind, giving null for any type without an
 * effect here.
 */
namespace TelreLin.Gameplay.Spells.Effects;

public static class SpellEffects
{
    public static SpellEffect? For(SpellType type) => type switch
    {
        SpellType.Push => new PushEffect(),
        SpellType.Spray => new SprayEffect(),
        SpellType.Projectile => new ProjectileEffect(),
        SpellType.Lightning => new LightningEffect(),
        SpellType.Beam => new BeamEffect(),
        SpellType.Shield => new ShieldEffect(),
        _ => null,
    };
}
