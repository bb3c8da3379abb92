/*
 * Pairs an effect name with a world matrix. The local matrix uses Vector3.Up as up and is applied
 * before the parent.
 */
using TelreLin.Content.Magicka;
using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Particles;

public sealed record PlacedEffect(string Effect, Matrix World)
{
    public static PlacedEffect At(VisualEffectPlacement placement, Matrix parent)
    {
        ArgumentNullException.ThrowIfNull(placement);
        return new PlacedEffect(placement.Effect, Matrix.CreateWorld(placement.Position, placement.Forward, Vector3.Up) * parent);
    }
}
