using System.Numerics;

namespace TelreLin.Gameplay.Animation;

/// <summary>A character's rig: its bones, looked up by name.</summary>
/// <remarks>
/// Bones are ordered parent first: a parent at a lower index than any of its children.
/// </remarks>
public sealed class Skeleton
{
    private readonly Dictionary<string, int> byName = new(StringComparer.OrdinalIgnoreCase);

    public Skeleton(IReadOnlyList<SkeletonBone> bones)
    {
        ArgumentNullException.ThrowIfNull(bones);
        if (bones.Count == 0)
        {
            throw new ArgumentException("a skeleton needs a bone", nameof(bones));
        }
        for (int i = 0; i < bones.Count; i++)
        {
            ArgumentNullException.ThrowIfNull(bones[i], nameof(bones));
            // Bone 0 must have parent -1 and is the only root; every later bone needs a parent in
            // 0..i-1. Checking this here lets a single forward pass always see a parent before its
            // child.
            if (bones[i].Parent >= i || bones[i].Parent < (i == 0 ? -1 : 0))
            {
                throw new ArgumentException($"bone {bones[i].Name} must follow its parent", nameof(bones));
            }
            // Names match ignoring case; on a duplicate, the first index wins.
            byName.TryAdd(bones[i].Name, i);
        }
        // The bones are copied, so later changes to the caller's list do not reach the skeleton.
        Bones = [.. bones];
    }

    public IReadOnlyList<SkeletonBone> Bones { get; }

    /// <summary>The index of the bone with the given name, or -1.</summary>
    public int IndexOf(string name)
        => byName.GetValueOrDefault(name, -1);

    /// <summary>
    /// Writes each bone's animated pose: the clip's keys, cross-faded toward the clip the clock fades to as the clock's ramp has it. A channel-less bone keeps
    /// its bind pose.
    /// </summary>
    public void Sample(AnimationClock clock, Span<BonePose> poses)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentOutOfRangeException.ThrowIfLessThan(poses.Length, Bones.Count);

        AnimationClip? current = clock.Clip;
        AnimationClip? fadingTo = clock.CrossFadeClip;
        // For example, fade time 0.1 of a 0.4 duration gives 0.25. A zero duration counts as fully
        // faded. Lerp clamps any ratio past 1.
        float fade = clock.CrossFadeDuration > float.Epsilon
            ? clock.CrossFadeTime / clock.CrossFadeDuration
            : 1f;

        for (int i = 0; i < Bones.Count; i++)
        {
            BonePose bind = Bones[i].BindPose;
            BonePose pose = current?.Channels is not null && current.Channels.TryGetValue(Bones[i].Name, out IReadOnlyList<Keyframe>? keys)
                ? ChannelAt(keys, clock.Time, current.Duration, clock.IsLooping)
                : bind;
            if (fadingTo is not null)
            {
                BonePose target = fadingTo.Channels is not null && fadingTo.Channels.TryGetValue(Bones[i].Name, out IReadOnlyList<Keyframe>? fadeKeys)
                    ? fadeKeys[0].Pose
                    : bind;
                pose = BonePose.Lerp(pose, target, fade);
            }
            // Entries past Bones.Count are left untouched.
            poses[i] = pose;
        }
    }

    /// <summary>
    /// Places the sampled poses in the world: each bone's frame is its pose on top of its parent's,
    /// the first bone's on top of <paramref name="root"/>; the skinning matrix then takes a vertex
    /// from the bind pose to that frame.
    /// </summary>
    public void Place(ReadOnlySpan<BonePose> poses, Matrix4x4 root, Span<Matrix4x4> placed, Span<Matrix4x4> skinned)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(poses.Length, Bones.Count);
        ArgumentOutOfRangeException.ThrowIfLessThan(placed.Length, Bones.Count);
        ArgumentOutOfRangeException.ThrowIfLessThan(skinned.Length, Bones.Count);
        // Parents come first (the constructor checks it), so one forward pass sees every parent
        // placed before its children.
        for (int i = 0; i < Bones.Count; i++)
        {
            int parent = Bones[i].Parent;
            placed[i] = poses[i].ToMatrix() * (parent < 0 ? root : placed[parent]);
            skinned[i] = Bones[i].InverseBindPose * placed[i];
        }
    }

    /// <summary>The pose a channel has at the given time: between its two keys, or past the last one.</summary>
    public static BonePose ChannelAt(IReadOnlyList<Keyframe> keys, float time, float duration, bool looping)
    {
        int a = KeyAt(keys, time);
        // The keys must not be empty, since the modulo by zero throws. Past the last key, b wraps
        // to key 0.
        int b = (a + 1) % keys.Count;
        if (b == 0 && !looping)
        {
            b = a;
        }
        if (b == a)
        {
            return keys[a].Pose;
        }
        // For example, keys at 0 and 1 with duration 2, looping, at time 1.5: a=1, b=0, span=1, so
        // the pose is halfway from key 1 back to key 0.
        float span = b != 0 ? keys[b].Time - keys[a].Time : duration - keys[a].Time;
        return span > 0f
            ? BonePose.Lerp(keys[a].Pose, keys[b].Pose, (time - keys[a].Time) / span)
            : keys[a].Pose;
    }

    /// <summary>The index of the key at or before a time, found by binary search.</summary>
    private static int KeyAt(IReadOnlyList<Keyframe> keys, float time)
    {
        int last = keys.Count - 1;
        int first = 0;
        int mid = 0;
        while (last >= first)
        {
            mid = (first + last) / 2;
            if (keys[mid].Time < time)
            {
                first = mid + 1;
            }
            else if (keys[mid].Time > time)
            {
                last = mid - 1;
            }
            else
            {
                break;
            }
        }
        // This gives the last key at or before the time. A time before the first key still gives
        // 0. With equal times, any matching key may be returned.
        return mid > 0 && keys[mid].Time > time ? mid - 1 : mid;
    }
}
