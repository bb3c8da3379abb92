/*
 * Cue for a tracer between two points, with speed, sprite, delay.
 */
using System.Numerics;

namespace TelreLin.Gameplay.Animation;

public sealed record TracerCue(Vector3 From, Vector3 To, float Speed, int Sprite, float Delay) : AnimationCue;
