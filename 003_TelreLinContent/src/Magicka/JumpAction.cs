/*
 * Timed animation action with a jump elevation and optional, nullable minimum and maximum ranges.
 */
#nullable enable


namespace TelreLin.Content.Magicka;

public sealed record JumpAction(
        float StartTime,
        float EndTime,
        float Elevation,
        float? MinRange,
        float? MaxRange
    ) : AnimationActionContent(StartTime, EndTime);
