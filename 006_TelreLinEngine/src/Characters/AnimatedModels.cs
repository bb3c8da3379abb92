using System.IO;
using TelreLin.Content;
using TelreLin.Content.XnAnimation;
using TelreLin.Content.Xnb;
using TelreLin.Gameplay.Animation;

namespace TelreLin.Engine.Characters;

/// <summary>
/// Builds runtime animated models from their XNB content. Reads the shared resources the
/// skeleton and clips refer to and assembles gameplay values out of record terms.
/// </summary>
public static class AnimatedModels
{
    /// <summary>
    /// Builds the animated model a skinned model XNB file holds. The file root is the model's
    /// skeleton; its clips are keyed by name.
    /// </summary>
    /// <exception cref="InvalidDataException">The file is not a skinned model, a reference is
    /// missing, or the skeleton is malformed.</exception>
    public static AnimatedModel From(XnbContent file, string what)
    {
        // Bones must resolve to bone content whose Index equals their list position. Clips are
        // looser: null or non-clip references are simply skipped.
        ArgumentNullException.ThrowIfNull(file, nameof(file));
        SkinnedModelContent root = file.Root as SkinnedModelContent
            ?? throw new InvalidDataException($"{what}: the skeleton is not a skinned model");
        List<SkinnedModelBoneContent> bones = root.Bones
            .Select(r => r == null ? null : file.Resolve(r.Value) as SkinnedModelBoneContent).ToList();
        // A null entry compares as false, so a missing bone fails the same way as a misplaced one.
        // Passing this check means a bone's Index is its position in the list.
        if (bones.Select((b, i) => b?.Index == i).Contains(false))
        {
            throw new InvalidDataException($"{what}: the skeleton's bones are missing or out of order");
        }
        List<SkeletonBone> skeleton = new();
        // A parent's Index can be used directly as a skeleton position because of the order check
        // above. The root has no parent and gets -1.
        skeleton.AddRange(bones.Select(b => new SkeletonBone(
            b.Name,
            b.Parent == null ? -1 : (file.Resolve(b.Parent.Value) as SkinnedModelBoneContent
                ?? throw new InvalidDataException($"{what}: bone {b.Name} has a missing parent")).Index,
            Pose(b.BindPose),
            XnaConversions.Matrix(b.InverseBindPose))));
        Skeleton rig = new(skeleton);
        // Clip names compare ordinally, so "Idle" and "idle" are two different clips. A repeated
        // name makes ToDictionary throw ArgumentException, which Loader catches.
        Dictionary<string, AnimationClip> clips = root.Clips
            .Select(r => r == null ? null : file.Resolve(r.Value) as AnimationClipContent)
            .OfType<AnimationClipContent>().ToDictionary(static c => c.Name, Clip, StringComparer.Ordinal);
        return new AnimatedModel(rig, clips);
    }

    /// <summary>
    /// Builds a loader over a content directory. Asset paths name the XNB file without its
    /// extension; unknown paths and paths that hold no skinned model load as nothing.
    /// </summary>
    public static Func<string, AnimatedModel> Loader(ContentLoader loader, IEnumerable<string> preload = null)
    {
        ArgumentNullException.ThrowIfNull(loader, nameof(loader));
        // Keys ignore case, so "Models/Wizard" and "models/wizard" share one entry.
        Dictionary<string, AnimatedModel> known = new(StringComparer.OrdinalIgnoreCase);
        Func<string, AnimatedModel> load = asset =>
        {
            if (!known.TryGetValue(asset, out AnimatedModel model))
            {
                try
                {
                    // A missing file loads as null without logging. The existence check adds
                    // ".xnb", but the load takes the bare asset path.
                    model = loader.Files.Exists(asset + ".xnb") ? From(loader.LoadUncached(asset), asset) : null;
                }
                catch (Exception exc) when (exc is InvalidDataException or IOException or NotSupportedException or FormatException
                    or ArgumentException)
                {
                    // An asset that does not read as a skinned model is an unknown model, not a dead game.
                    Console.Error.WriteLine($"TelreLin: {asset} does not read as a skinned model: {exc.Message}");
                    model = null;
                }
                // Null results are cached too, so a missing or unreadable asset is tried and
                // logged only once.
                known[asset] = model;
            }
            return model;
        };
        // Preloading only fills the cache. Failures have already been logged, and the results are
        // thrown away.
        foreach (string asset in preload ?? Array.Empty<string>())
        {
            load(asset);
        }
        return load;
    }

    private static AnimationClip Clip(AnimationClipContent clip)
    {
        Dictionary<string, IReadOnlyList<Keyframe>> channels = new(StringComparer.Ordinal);
        // Channels with no keyframes are dropped. If two channels name the same bone, TryAdd keeps
        // the first and drops the rest.
        foreach (AnimationChannelContent channel in clip.Channels.Where(c => c.Keyframes.Count > 0))
        {
            channels.TryAdd(channel.BoneName, new List<Keyframe>(channel.Keyframes.Select(k => new Keyframe(k.Time, Pose(k.Pose)))));
        }
        // The constructor rejects bad clip data with ArgumentException. That is reported as
        // InvalidDataException so it reads as a content error.
        try
        {
            return new AnimationClip(clip.Name, clip.Duration, channels);
        }
        catch (ArgumentException exc)
        {
            throw new InvalidDataException(exc.Message, exc);
        }
    }

    /// <summary>
    /// This copies each component across, keeping the X, Y, Z, W order of the quaternion.
    /// </summary>
    private static TelreLin.Gameplay.Animation.BonePose Pose(TelreLin.Content.XnAnimation.BonePose pose) => new(
        new System.Numerics.Vector3(pose.Translation.X, pose.Translation.Y, pose.Translation.Z),
        new System.Numerics.Quaternion(pose.Orientation.X, pose.Orientation.Y, pose.Orientation.Z, pose.Orientation.W),
        new System.Numerics.Vector3(pose.Scale.X, pose.Scale.Y, pose.Scale.Z));
}
