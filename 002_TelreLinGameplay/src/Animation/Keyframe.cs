namespace TelreLin.Gameplay.Animation;

/// <summary>One pose at a moment of an animation.</summary>
public readonly record struct Keyframe(float Time, BonePose Pose);
