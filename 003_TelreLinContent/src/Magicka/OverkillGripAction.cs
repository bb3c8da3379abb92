/*
 * Timed animation action that holds nothing beyond its start and end times.
 */
#nullable enable


namespace TelreLin.Content.Magicka;

public sealed record OverkillGripAction(
        float StartTime,
        float EndTime
    ) : AnimationActionContent(StartTime, EndTime);
