namespace TelreLin.Content.Particles;

/// <summary>
/// A keyframe of a <see cref="ParameterCurve"/>.
/// </summary>
/// <param name="Time">The time in seconds.</param>
/// <param name="Value">The parameter's value at that time.</param>
public readonly record struct Keyframe(float Time, float Value);
