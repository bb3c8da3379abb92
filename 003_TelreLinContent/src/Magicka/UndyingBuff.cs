/*
 * Sealed buff record with no data of its own, so only its type sets it apart.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;
public sealed record class UndyingBuff(BuffVisualCategory Visual, Vector3 Color, float Ttl, string Effect) : BuffContent(Visual, Color, Ttl, Effect);
