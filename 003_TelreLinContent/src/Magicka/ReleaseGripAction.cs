/*
 * Timed animation action that passes only its start and end times to the base record.
 */
#nullable enable


namespace TelreLin.Content.Magicka;

public sealed record ReleaseGripAction(
        float StartTime,
        float EndTime
    ) : AnimationActionContent(StartTime, EndTime);
