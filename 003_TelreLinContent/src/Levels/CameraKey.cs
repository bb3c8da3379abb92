namespace TelreLin.Content.Levels;

/// <summary>A keyframe of one <c>CameraEvent</c> - a time and what to set.</summary>
public readonly record struct CameraKey<T>(float Time, T Value);
