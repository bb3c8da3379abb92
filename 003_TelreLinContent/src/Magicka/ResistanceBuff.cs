/*
 * Sealed buff record that wraps a ResistanceContent alongside the base BuffContent values.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;
public sealed record class ResistanceBuff(BuffVisualCategory Visual, Vector3 Color, float Ttl, string Effect, ResistanceContent Resistance) : BuffContent(Visual, Color, Ttl, Effect);
