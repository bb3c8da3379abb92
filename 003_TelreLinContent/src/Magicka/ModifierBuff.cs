/*
 * Sealed buff record that adds a ModifierBuffKind, a Multiplier and a Modifier to the BuffContent
 * values.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;
public sealed record class ModifierBuff(BuffVisualCategory Visual, Vector3 Color, float Ttl, string Effect, ModifierBuffKind Kind, float Multiplier, float Modifier) : BuffContent(Visual, Color, Ttl, Effect);
