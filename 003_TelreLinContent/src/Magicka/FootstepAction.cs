// ReSharper disable once CheckNamespace
namespace TelreLin.Content.Magicka;

/// <summary>
/// Represents an animation action to play a footstep sound.
/// </summary>
/// <param name="StartTime">The start time (in seconds) of the animation action.</param>
/// <param name="EndTime">The end time (in seconds) of the animation action.</param>
public sealed record FootstepAction(float StartTime, float EndTime) : AnimationActionContent(StartTime, EndTime);
