/*
 * Sealed buff record that stores one Amount beside the four values forwarded to BuffContent.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;
public sealed record class ReduceAggroBuff(BuffVisualCategory Visual, Vector3 Color, float Ttl, string Effect, float Amount) : BuffContent(Visual, Color, Ttl, Effect);
