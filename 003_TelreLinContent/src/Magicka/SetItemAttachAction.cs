/*
 * Timed animation action pairing an integer item with a bone name.
 */
#nullable enable


namespace TelreLin.Content.Magicka;

public sealed record SetItemAttachAction(
        float StartTime,
        float EndTime,
        int Item,
        string Bone
    ) : AnimationActionContent(StartTime, EndTime);
