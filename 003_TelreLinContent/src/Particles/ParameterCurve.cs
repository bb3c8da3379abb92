using System;
using System.Collections.Generic;
using System.Linq;

namespace TelreLin.Content.Particles;

/// <summary>
/// The keyframes of an emitter's parameter, sorted by time.
/// </summary>
public sealed class ParameterCurve
{
    private readonly Keyframe[] keys;

    /// <summary>
    /// Wraps <paramref name="keys"/>. Throws if there are none, since a
    /// curve without keyframes has no value at all.
    /// </summary>
    public ParameterCurve(IReadOnlyList<Keyframe> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Evaluate needs at least one key to return a value.
        if (keys.Count == 0)
            throw new ArgumentException("a curve needs at least one key", nameof(keys));

        // Copies the keys, so later changes to the caller's list don't reach the curve.
        this.keys = keys.ToArray();
        Keys = Array.AsReadOnly(this.keys);
    }

    /// <summary>
    /// The keyframes, sorted by time.
    /// </summary>
    public IReadOnlyList<Keyframe> Keys { get; }

    /// <summary>
    /// A curve that holds <paramref name="value"/> at all times.
    /// </summary>
    public static ParameterCurve Constant(float value) =>
        new([new Keyframe(0, value)]);

    /// <summary>
    /// The value at <paramref name="time"/> seconds, blending linearly
    /// between the keys it falls between.
    /// </summary>
    public float Evaluate(float time)
    {
        // A single key holds at every time, before or after it.
        if (keys.Length == 1)
            return keys[0].Value;

        Keyframe? earlier = null;
        Keyframe? later = null;
        // Relies on sorted keys: the loop stops at the first key after time, so when both are set,
        // earlier is the key just before later.
        foreach (Keyframe key in keys)
        {
            if (key.Time <= time)
                earlier = key;
            else
            {
                later = key;
                break;
            }
        }

        // Before the first key this returns the first key's value, and after the last key the last
        // key's value.
        return earlier is { } a && later is { } b ? Blend(a, b, time)
            : later?.Value
            ?? earlier?.Value
            ?? keys[^1].Value;
    }

    private static float Blend(Keyframe a, Keyframe b, float time)
    {
        // Span is never zero, since a.Time <= time < b.Time. For keys (0, 2) and (1, 4), time 0.25
        // gives t = 0.25 and a result of 2.5.
        float span = b.Time - a.Time;
        float t = (time - a.Time) / span;
        return a.Value * (1 - t) + b.Value * t;
    }
}
