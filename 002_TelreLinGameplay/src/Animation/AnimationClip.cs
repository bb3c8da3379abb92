using System.Collections.Immutable;
using System.Numerics;

namespace TelreLin.Gameplay.Animation;

/// <summary>
/// A named clip: a duration and a keyframe channel per animated bone.
///
/// Invariants:
/// - <see cref="Duration"/> is positive and finite.
/// - every channel has at least one key, and its keys are sorted by ascending,
///   finite time, and every pose they carry is finite.
/// </summary>
/// <param name="Name">Clip name.</param>
/// <param name="Duration">Clip length, in seconds.</param>
/// <param name="Channels">Key list per bone name; <see langword="null"/> animates nothing.</param>
/// <seealso cref="AnimationClock"/>
/// <seealso cref="BonePose"/>
public sealed record AnimationClip(string Name, float Duration, IReadOnlyDictionary<string, IReadOnlyList<Keyframe>>? Channels = null)
{
    /// <summary>
    /// The per-bone key lists, or an empty map when the clip is a still.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<Keyframe>> Channels { get; } =
        CheckChannels(Name, Channels);

    /// <summary>
    /// Checks only Duration, because the channels were already checked when the record was built.
    /// The clock calls this before it adopts a clip.
    /// </summary>
    internal void Validate()
    {
        // NaN fails here too: NaN <= 0 is false, but IsFinite rejects it.
        if (Duration <= 0f || !float.IsFinite(Duration))
        {
            throw new ArgumentOutOfRangeException(
                nameof(Duration),
                Duration,
                $"clip {Name} needs a positive duration");
        }
    }

    /// <summary>
    /// Runs from the Channels initializer, so a bad key throws from the constructor, while a bad
    /// Duration surfaces only through Validate.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<Keyframe>> CheckChannels(
        string name,
        IReadOnlyDictionary<string, IReadOnlyList<Keyframe>>? channels)
    {
        // A null map is walked as empty, so a clip with no channels is valid.
        foreach ((string bone, IReadOnlyList<Keyframe>? keys) in channels ?? new Dictionary<string, IReadOnlyList<Keyframe>>())
        {
            if (keys is null || keys.Count == 0)
            {
                throw new ArgumentException($"clip {name}: bone {bone} has no keys", nameof(channels));
            }

            for (int i = 0; i < keys.Count; i++)
            {
                float time = keys[i].Time;
                BonePose pose = keys[i].Pose;

                // Equal times pass, so keys need only be non-decreasing. A rotation may have any
                // nonzero length, but its squared length must not overflow, so components near
                // 1e20 fail.
                if (!float.IsFinite(time)
                    || (i > 0 && time < keys[i - 1].Time)
                    || !Finite(pose.Translation)
                    || !Finite(pose.Scale)
                    || !float.IsFinite(pose.Rotation.LengthSquared())
                    || pose.Rotation.LengthSquared() <= 0f)
                {
                    throw new ArgumentException($"clip {name}: bone {bone} has a bad key {i}", nameof(channels));
                }
            }
        }

        // The caller's map is kept as given; only null becomes the shared empty map.
        return channels ?? ImmutableDictionary<string, IReadOnlyList<Keyframe>>.Empty;
    }

    private static bool Finite(Vector3 v) =>
        float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}
