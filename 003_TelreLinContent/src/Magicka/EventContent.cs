/*
 * Immutable records describe event content: a collection pairs trigger settings with a list of
 * events, each one a sealed EventContent subtype such as damage, splash, sound, effect, removal,
 * camera shake or decal.
 */
using System.Collections.Generic;

namespace TelreLin.Content.Magicka
{
    public sealed record EventCollectionContent(EventConditionType Condition, int Hitpoints, Elements Elements, float Threshold, float Time, bool Repeat, IReadOnlyList<EventContent> Events);
    /// <summary>
    /// Declares no members, so readers must match on the concrete subtype to get any data.
    /// </summary>
    public abstract record EventContent;

    public sealed record DamageEvent(DamageContent Damage, bool VelocityBased) : EventContent;

    public sealed record SplashEvent(DamageContent Damage, float Radius) : EventContent;

    public sealed record SoundEvent(SoundBanks Banks, string Cue, float Magnitude, bool StopOnRemove) : EventContent;

    public sealed record EffectEvent(bool Follow, bool WorldAlign, string Effect) : EventContent;

    public sealed record RemoveEvent(int Bounce) : EventContent;

    public sealed record CameraShakeEvent(float Ttl, float Magnitude, bool FromPosition) : EventContent;

    public sealed record DecalEvent(int A, int B, int Scale) : EventContent;
}
