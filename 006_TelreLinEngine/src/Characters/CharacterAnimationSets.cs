using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelreLin.Content;
using TelreLin.Content.Magicka;
using TelreLin.Content.Xna;
using TelreLin.Gameplay.Animation;

namespace TelreLin.Engine.Characters;

/// <summary>
/// The named animation sets a character template's sidecar declares, bound to the
/// model resource each clip actually animates.
/// </summary>
public static class CharacterAnimationSets
{
    /// <summary>
    /// The character's animation sets over this model's skeleton: every set the
    /// sidecar declares, in order, each animation its clip and the actions that
    /// clip carries; a set that names no animation stays an empty slot, and an
    /// animation whose clip the model does not carry is dropped.
    /// </summary>
    public static CharacterAnimations From(
        ContentLoader loader,
        string templateAsset,
        CharacterTemplateContent template,
        Func<AnimationActionContent, AnimationAction?>? action = null,
        ICollection<string>? missing = null)
    {
        ArgumentNullException.ThrowIfNull(loader);
        ArgumentNullException.ThrowIfNull(templateAsset);
        ArgumentNullException.ThrowIfNull(template);
        // Without a factory, actions are built by CharacterAnimationActions; any null it returns
        // is filtered out below.
        action ??= CharacterAnimationActions.Create;
        (Skeleton skeleton, IReadOnlyDictionary<string, AnimationClip> clips) =
            LoadSkeleton(loader, templateAsset, template);
        // There is one entry per declared set, in sidecar order, so indices line up; an empty set
        // stays a null slot rather than being removed. Missing always returns false and, through
        // short-circuiting, runs only when a clip is absent, so it records the drop without
        // keeping the animation.
        IReadOnlyList<AnimationSet?> sets = [.. from set in template.AnimationSets
            select set.Animations.Count != 0
                ? new AnimationSet(from named in set.Animations
                    where clips.ContainsKey(named.Clip.ClipName)
                        || Missing(missing, $"{named.Animation} ({named.Clip.ClipName})")
                    select new CharacterAnimation(named.Animation,
                        clips[named.Clip.ClipName], named.Clip.Speed, named.Clip.BlendTime,
                        named.Clip.Loop,
                        [.. named.Clip.Actions.Select(action).OfType<AnimationAction>()]))
                : null];
        return new CharacterAnimations(sets, skeleton);
    }

    /// <summary>A <see langword="false"/> that records what had to be dropped.</summary>
    private static bool Missing(ICollection<string>? missing, string animation)
    {
        // With no collection given, dropped animations go unrecorded.
        missing?.Add(animation);
        return false;
    }

    /// <summary>
    /// The template model's skeleton and its named clips, loaded from the skeleton
    /// reference the definition carries.
    /// </summary>
    private static (Skeleton Skeleton, IReadOnlyDictionary<string, AnimationClip> Clips) LoadSkeleton(
        ContentLoader loader, string templateAsset, CharacterTemplateContent template)
    {
        // A template without a skeleton throws InvalidDataException, which the bestiary catches as
        // an unreadable definition.
        ExternalReference reference = template.Skeleton
            ?? throw new InvalidDataException($"{template.Id} has no skeleton");
        // The reference is resolved relative to the template's own asset path.
        AnimatedModel model = AnimatedModels.From(
            loader.LoadReference(templateAsset, reference), template.Id);
        return (model.Skeleton, model.Clips);
    }
}
