using System.Numerics;

namespace TelreLin.Gameplay.Animation;

/// <summary>Animation decal cue (DecalEvent): splat <see cref="Decal"/> at <see cref="Position"/> against <see cref="Normal"/>, oriented by <see cref="Direction"/>, scaled by <see cref="Scale"/>.</summary>
public sealed record DecalCue(string Decal, Vector3 Position, Vector3 Normal, Vector3 Direction, float Scale)
    : AnimationCue;
