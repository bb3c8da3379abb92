/*
 * Timed animation action carrying a Vector3 velocity and passing its start and end times to the
 * base record.
 */
#nullable enable

using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

public sealed record MoveAction(
        float StartTime,
        float EndTime,
        Vector3 Velocity
    ) : AnimationActionContent(StartTime, EndTime);
