/*
 * Timed animation action naming, as a string, the status effect to remove.
 */
#nullable enable


namespace TelreLin.Content.Magicka;

public sealed record RemoveStatusAction(
        float StartTime,
        float EndTime,
        string StatusEffect
    ) : AnimationActionContent(StartTime, EndTime);
