using System.Collections.Generic;
using System.Numerics;
using TelreLin.Content.Magicka;
using TelreLin.Content.XnAnimation;
using TelreLin.Engine.Navigation;
using TelreLin.Engine.Physics;
using TelreLin.Engine.Rendering;
using TelreLin.Gameplay.Liquids;
using TelreLin.Gameplay.Navigation;
using TelreLin.Physics;
using static TelreLin.Content.LegacyStringHash;
using LiquidSheets = TelreLin.Engine.Physics.LiquidSheets;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// One authored scene part, live. Its children make the hierarchy, its time walks an animation,
/// and every frame it works out where it sits in the world: the animation's own keyframe matrix
/// composed with the parent's matrix.
/// </summary>
public sealed class ScenePart
{
    /// <summary>
    /// A child whose key equals an earlier child's replaces it.
    /// </summary>
    private readonly Dictionary<int, ScenePart> children = new();
    private readonly Dictionary<int, LocatorContent> locators = new();

    /// <summary>
    /// When speed is negative, start is the later point and end the earlier.
    /// </summary>
    private float time, start, end;
    private float speed = 1.0f;

    /// <summary>The bodies currently attached to this part.</summary>
    public IReadOnlyList<PhysicsBody> Attached { get; set; } = [];

    /// <summary>How long remains for the part's <c>highlight</c> effect, in seconds. -1 once it has finished.</summary>
    public float Highlighted { get; private set; } = -1f;

    public ScenePart(AnimatedLevelPartContent content)
    {
        Content = content ?? throw new ArgumentNullException(nameof(content));
        // Lower-casing first keeps Key the same however the name is cased.
        Name = content.Name.ToLowerInvariant();
        Key = Compute(Name);

        var duration = content.AnimationDuration;
        start = 0f; end = duration;

        // The index is taken before null sheets are dropped, so keys may skip numbers. Of three
        // sheets with the middle one null, the two kept have keys 0 and 2.
        Liquids = [.. content.Liquids.Select((liquid, index) => Keyed(LiquidSheets.From(liquid), index)).OfType<Liquid>()];

        foreach (var child in content.Children)
        {
            var part = new ScenePart(child);
            children[part.Key] = part;
        }
        foreach (var locator in content.Locators)
            locators[Compute(locator.Name)] = locator;

        World = Matrix4x4.Identity;
    }

    public AnimatedLevelPartContent Content { get; }

    /// <summary>
    /// Records which sheet this is within its part.
    /// </summary>
    private static Liquid? Keyed(Liquid? liquid, int index)
    {
        if (liquid is not null)
            liquid.Key = index;
        return liquid;
    }

    /// <summary>
    /// Liquids in the part, each keyed by its place among the part's sheets.
    /// </summary>
    public IReadOnlyList<Liquid> Liquids { get; }

    /// <summary>The part's name, in lower case.</summary>
    public string Name { get; }

    /// <summary>The hash of <see cref="Name"/>.</summary>
    public int Key { get; }

    public IEnumerable<ScenePart> Children => children.Values;
    public ScenePart? Child(int key) => children.GetValueOrDefault(key);

    public PartCollision? Collision { get; set; }

    // -- What the part is doing -------------------------------------------------------------------

    /// <summary>True once the part has been placed with a finite matrix.</summary>
    public bool IsPlaced { get; private set; }

    /// <summary>The part's surface, once the level's navigation has been read; null for geometry that is never walked on.</summary>
    public NavSurface? Navigation { get; set; }

    /// <summary>True while the animation is running.</summary>
    public bool IsPlaying { get; private set; }

    /// <summary>True when the animation repeats rather than stopping at its end.</summary>
    public bool IsLooping { get; private set; }

    /// <summary>Where the animation has got to, in seconds, within <c>[start..end]</c>.</summary>
    public float Time => time;

    /// <summary>The signed multiplier applied to elapsed time; negative runs the animation backwards.</summary>
    public float Speed => speed;

    /// <summary>The part's placement in world space, as set by the last update.</summary>
    public Matrix4x4 World { get; private set; }

    // -- Animation control ------------------------------------------------------------------------

    /// <param name="resume">Carry on from the part's current time rather than beginning again.</param>
    public void Play(bool withChildren, float from, float to, float speed, bool loop, bool resume)
    {
        // Children always start afresh over the same span; only this part honours resume.
        if (withChildren)
            foreach (var child in children.Values)
                child.Play(true, from, to, speed, loop, resume: false);

        this.speed = speed;

        // A negative argument takes the default: the animation's beginning, or its end.
        from = from < 0 ? 0 : from;
        // With from 2, to 5 and speed -1, the span becomes start 5, end 2, and a fresh play begins
        // at 5.
        to = to < 0 ? Content.AnimationDuration : to;

        // The order chosen here also matters for the clamp below: Math.Clamp throws when its
        // minimum exceeds its maximum, so a backward span clamps between end and start. A speed of
        // zero counts as forward.
        if (speed >= 0)
        {
            var first = MathF.Min(from, to);
            var last = MathF.Max(from, to);
            start = first;
            end = last;
        }
        else
        {
            // Running backwards, the span begins at the later point.
            var first = MathF.Max(from, to);
            var last = MathF.Min(from, to);
            start = first;
            end = last;
        }

        // Beginning again puts the part at the span's start; resuming keeps its time within the span.
        time = resume ? (speed >= 0 ? Math.Clamp(time, start, end) : Math.Clamp(time, end, start))
                      : start;

        IsLooping = loop;

        IsPlaying = true;
    }

    /// <summary>Carries the animation on from its current time, for a given length or to its end.</summary>
    public void Resume(bool withChildren, float length, float speed, bool? loop)
    {
        if (withChildren)
            foreach (var child in children.Values)
                child.Resume(true, length, speed, loop);

        this.speed = speed;
        // A null loop keeps the current setting. Only end moves, start stays: from time 3 with
        // length 2 and speed -1, end becomes 1.
        IsLooping = loop ?? IsLooping;

        // With no span given, the part runs on from where it stands to the end of its own animation,
        // or to its beginning when running backwards.
        end = length > float.Epsilon
            ? (speed < 0 ? time - length : time + length)
            : (speed < 0 ? 0f : Content.AnimationDuration);
        IsPlaying = true;
    }

    /// <summary>True while the part's <c>highlight</c> effect is still running.</summary>
    public bool IsHighlighted { get; private set; }    

    /// <summary>Starts the part's <c>highlight</c> effect, for this many seconds.</summary>
    public void Highlight(float time) => Highlighted = time;

    public void Stop(bool withChildren)
    {
        if (withChildren)
            foreach (var child in children.Values)
                child.Stop(true);

        IsPlaying = false;
    }

    // -- Moving -----------------------------------------------------------------------------------

    public void Update(float dt, Matrix4x4 parent)
    {
        // The highlight counts down and rests at -1 once it has run out.
        IsHighlighted = Highlighted >= 0;
        // IsHighlighted is read before the countdown, so it stays true for the frame in which
        // Highlighted drops below zero. At 0.01 with dt 0.016 it is true now and false next frame.
        Highlighted = MathF.Max(-1f, Highlighted - dt);

        if (IsPlaying)
        {
            // A speed of zero never passes the end test below, so the part stays playing at a
            // fixed time.
            time += dt * speed;

            if (speed > 0 && time > end || speed < 0 && time < end)
            {
                // span is negative when running backwards, and % keeps the sign of its dividend,
                // so one formula wraps both ways. Forward over 0..4, a time of 4.5 gives 0.5.
                // Backward over 5..2, a time of 1.5 gives 2 + 3 - 0.5 = 4.5. A zero span cannot
                // wrap, so the part stops at end.
                var span = end - start;
                if (IsLooping && span != 0)
                    // Wraps back into the span, carrying what ran past its end.
                    time = end - span + (time - end) % span;
                else
                {
                    time = end;
                    IsPlaying = false;
                }
            }
        }
        // Placed even when stopped, so a still part keeps following its parent; children then
        // update against this frame's World.
        Place(parent);
        Collision?.Update(dt, World, IsPlaying);

        foreach (var child in children.Values)
            child.Update(dt, World);
    }

    // -- Savepoints -------------------------------------------------------------------------------

    /// <summary>Where the part has got to, for writing into a savepoint. Its world placement needn't be saved: Update recomputes it from the time every frame.</summary>
    public State Save() => new(time, start, end, speed, IsPlaying, IsLooping);

    /// <summary>Puts a saved state back, so a part is where the save left it.</summary>
    public void Load(State state)
    {
        (time, start, end, speed, IsPlaying, IsLooping) = state;
    }

    /// <summary>
    /// What the part is doing, as it is written into a savepoint.
    /// </summary>
    public readonly record struct State(float Time, float Start, float End, float Speed, bool Playing, bool Looping);

    /// <summary>The part and every part under it.</summary>
    public IEnumerable<ScenePart> Self()
    {
        // A part comes before its descendants.
        return [this, .. children.Values.SelectMany(c => c.Self())];
    }
    
    /// <summary>A locator's transform, searching the part and then its children.</summary>
    public Matrix4x4? Locator(int key)
    {
        // The locator's local transform comes before World, in System.Numerics row-vector order,
        // placing it as of the last update. Among children, the first match in dictionary order
        // wins.
        if (locators.TryGetValue(key, out var locator))
            return LevelNavigation.ToNumerics(locator.Transform) * World;

        foreach (var child in children.Values)
            if (child.Locator(key) is { } found)
                return found;

        return null;
    }

    // -- Evaluation -------------------------------------------------------------------------------

    /// <summary>The animation's own transform at <paramref name="at"/> seconds, between its keyframes.</summary>
    public static Microsoft.Xna.Framework.Matrix Pose(IReadOnlyList<AnimationKeyframe> keys, float at)
    {
        // KeyAt's binary search needs the keys sorted by Time.
        if (keys.Count == 0)
            return Microsoft.Xna.Framework.Matrix.Identity;

        var index = KeyAt(keys, at);
        // After the last key, next wraps to 0 and span becomes 0 below, so the last pose holds
        // past the end.
        var next = (index + 1) % keys.Count;

        var span = next != 0 ? keys[next].Time - keys[index].Time : 0;
        // A NaN span, or two keys at the same time, also takes the held pose.
        if (!(span > 0))
            return LevelParts.PoseMatrix(keys[index].Pose);

        // Before the first key the fraction clamps to 0, so the first pose holds there.
        var fraction = Math.Clamp((at - keys[index].Time) / span, 0f, 1f);
        var first = keys[index].Pose;
        var second = keys[next].Pose;

        return LevelParts.PoseMatrix(
            new BonePose(
                Microsoft.Xna.Framework.Vector3.Lerp(first.Translation, second.Translation, fraction),
                Microsoft.Xna.Framework.Quaternion.Lerp(first.Orientation, second.Orientation, fraction),
                Microsoft.Xna.Framework.Vector3.Lerp(first.Scale, second.Scale, fraction)));
    }

    /// <summary>The keyframe in effect at <paramref name="at"/>: the last one at or before it.</summary>
    private static int KeyAt(IReadOnlyList<AnimationKeyframe> keys, float at)
    {
        int low = 0, high = keys.Count - 1, found = 0;
        while (high >= low)
        {
            found = (low + high) / 2;
            if (keys[found].Time < at) low = found + 1;
            else if (keys[found].Time > at) high = found - 1;
            else break;
        }
        // When the search ends without an exact match, found may sit on the key just after at, so
        // step back one. With keys at 0, 1 and 2 and at = 1.5, the search ends on 2 and this gives
        // 1.
        return found > 0 && keys[found].Time > at ? found - 1 : found;
    }

    private void Place(Matrix4x4 parent)
    {
        // Local pose before parent, so the parent's motion carries the part.
        var world = LevelNavigation.ToNumerics(Pose(Content.Animation, time)) * parent;

        // A matrix that isn't finite leaves the part where it last was.
        if (Finite(world))
        {
            // Once set, IsPlaced is never cleared.
            IsPlaced = true;

            // Navigation moves only when the matrix actually changes.
            if (world != World)
            {
                World = world;
                Navigation?.Place(world);
            }
        }
    }

    /// <summary>True when every element of the matrix is finite.</summary>
    private static bool Finite(Matrix4x4 m) => float.IsFinite(
        m.M11 + m.M12 + m.M13 + m.M14 + m.M21 + m.M22 + m.M23 + m.M24
        + m.M31 + m.M32 + m.M33 + m.M34 + m.M41 + m.M42 + m.M43 + m.M44);
}
