/*
 * Timed animation action naming an effect and a bone, plus a flag for attaching.
 */
#nullable enable


namespace TelreLin.Content.Magicka;

public sealed record PlayEffectAction(
        float StartTime,
        float EndTime,
        string Bone,
        bool Attach,
        string Effect
    ) : AnimationActionContent(StartTime, EndTime);
