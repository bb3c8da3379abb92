/*
 * Cue naming an effect with position, direction, follow flag and source.
 */
using System.Numerics;

namespace TelreLin.Gameplay.Animation;

public sealed record ItemEffectCue(string Effect, Vector3 Position, Vector3 Direction, bool Follow, object Source) : AnimationCue;
