using Microsoft.Xna.Framework;

namespace TelreLin.Content.XnAnimation;

/// <summary>
/// One channel pose: a bone's local transform.
/// </summary>
public readonly record struct BonePose(Vector3 Translation, Quaternion Orientation, Vector3 Scale);

/// <summary>One keyframe of a channel, timed on the animation's shared timeline.</summary>
public readonly record struct AnimationKeyframe(float Time, BonePose Pose);

/// <summary>One bone's run of keyframes.</summary>
public sealed record AnimationChannelContent(string BoneName, IReadOnlyList<AnimationKeyframe> Keyframes);

/// <summary>
/// A named clip with every bone's keyframes on one shared timeline, and its stated duration.
/// </summary>
public sealed record AnimationClipContent(string Name, float Duration, IReadOnlyList<AnimationChannelContent> Channels);
