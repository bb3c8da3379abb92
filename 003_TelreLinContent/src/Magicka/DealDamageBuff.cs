/*
 * Sealed buff record that carries a DamageContent and passes its other four values to BuffContent.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;
public sealed record class DealDamageBuff(BuffVisualCategory Visual, Vector3 Color, float Ttl, string Effect, DamageContent Damage) : BuffContent(Visual, Color, Ttl, Effect);
