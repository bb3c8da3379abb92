using System.Numerics;

namespace TelreLin.Gameplay.Animation;

/// <summary>One bone of a skinned skeleton.</summary>
public sealed record SkeletonBone(string Name, int Parent, BonePose BindPose, Matrix4x4 InverseBindPose);
