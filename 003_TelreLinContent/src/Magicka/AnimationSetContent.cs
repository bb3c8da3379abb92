/*
 * Animation set data: a list of entries, each pairing an animation name with one clip's speed,
 * blend time, looping and actions.
 */
using System.Collections.Generic;

namespace TelreLin.Content.Magicka;

public sealed record AnimationSetContent(IReadOnlyList<NamedAnimation> Animations);

public sealed record NamedAnimation(string Animation, AnimationClipActionContent Clip);

public sealed record AnimationClipActionContent(
    string ClipName,
    float Speed,
    float BlendTime,
    bool Loop,
    IReadOnlyList<AnimationActionContent> Actions);
