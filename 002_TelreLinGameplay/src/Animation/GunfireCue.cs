/*
 * Cue carrying an item and whether it is firing.
 */
using TelreLin.Gameplay.Items;

namespace TelreLin.Gameplay.Animation;

public sealed record GunfireCue(Item Source, bool Firing) : AnimationCue;
