using System.Numerics;

namespace TelreLin.Gameplay.Items;

/// <summary>An event that shakes the camera, where that applies.</summary>
public sealed record CameraShakeEvent(float Time, float Magnitude, bool FromPosition) : ItemEvent;
