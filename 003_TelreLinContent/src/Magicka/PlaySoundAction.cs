/*
 * Timed animation action naming a sound cue together with a SoundBanks value.
 */
#nullable enable


namespace TelreLin.Content.Magicka;

public sealed record PlaySoundAction(
        float StartTime,
        float EndTime,
        string Cue,
        SoundBanks Banks
    ) : AnimationActionContent(StartTime, EndTime);
