/*
 * Cue carrying the item that a muzzle event belongs to.
 */
using TelreLin.Gameplay.Items;

namespace TelreLin.Gameplay.Animation;

public sealed record MuzzleCue(Item Source) : AnimationCue;
