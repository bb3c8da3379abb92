/*
 * Sealed buff record that adds an Amount to the four values it passes to BuffContent.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;
public sealed record class BoostBuff(BuffVisualCategory Visual, Vector3 Color, float Ttl, string Effect, float Amount) : BuffContent(Visual, Color, Ttl, Effect);
