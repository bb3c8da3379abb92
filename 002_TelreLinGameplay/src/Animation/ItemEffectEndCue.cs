/*
 * Cue carrying only the source whose item effect ends.
 */
namespace TelreLin.Gameplay.Animation;

public sealed record ItemEffectEndCue(object Source) : AnimationCue;
