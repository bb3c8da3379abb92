/*
 * Abstract buff record with visual category, colour, Ttl and effect string; BoostDamageBuff adds a
 * DamageContent payload.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

public abstract record BuffContent(BuffVisualCategory Visual, Vector3 Color, float Ttl, string Effect);

public sealed record BoostDamageBuff(BuffVisualCategory Visual, Vector3 Color, float Ttl, string Effect, DamageContent Damage)
    : BuffContent(Visual, Color, Ttl, Effect);
