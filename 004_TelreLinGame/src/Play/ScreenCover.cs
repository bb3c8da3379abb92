using System.Numerics;

namespace TelreLin.Game.Play;

/// <summary>A fullscreen colour cover and how much of it to show.</summary>
public readonly record struct ScreenCover(Vector4 Color, float Amount);
