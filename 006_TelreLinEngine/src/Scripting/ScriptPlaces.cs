/*
 * Builds lookup tables for a scene's named places and answers script and AI queries against them.
 * Trigger areas and locators are keyed by hashes of their names, and animated parts are keyed by
 * their own key. The constructor samples each part once, then builds a draw-ordered array of parts
 * with matching rest matrices, so Placements and Highlights can fill per-slot lists even where a
 * slot has no live part. UpdateParts advances the parts each frame. Locator queries try scene
 * locators before searching parts, and Placement can also pick a random point in a named area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TelreLin.Content;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Navigation;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Engine.Scripting;

/// <summary>The places a script names: the scene's trigger areas and locators, and its animated parts.</summary>
public sealed class ScriptPlaces : IAiPlaces
{
    /// <summary>The key <see cref="AnyArea"/> is filed under.</summary>
    public static readonly int Any = LegacyStringHash.Compute("any");

    /// <summary>
    /// Keyed by LegacyStringHash.Lower of the area name, while locators use
    /// LegacyStringHash.Compute, so a name lookup must use the same hash the table was filled with.
    /// </summary>
    private readonly Dictionary<int, ScriptArea> areas = [];
    private readonly Dictionary<int, LocatorContent> locators = [];
    /// <summary>
    /// Index-aligned with rests; an entry is null where no part built here holds that content
    /// object, and readers then fall back to the rest matrix.
    /// </summary>
    private readonly ScenePart[] drawn;
    private readonly Matrix4x4[] rests;
    private readonly Dictionary<int, ScenePart> parts = [];

    /// <summary>The fallback area, filed under <see cref="Any"/>.</summary>
    public ScriptArea AnyArea { get; } = new(Any, "any", Vector3.Zero, Vector3.Zero, Quaternion.Identity);

    public ScriptPlaces(LevelModelContent level)
        : this(
            level?.TriggerAreas ?? [],
            level?.Locators ?? [],
            level?.AnimatedParts)
    {
        Model = level;
    }

    public ScriptPlaces(
        System.Collections.Generic.IEnumerable<TriggerAreaContent> triggerAreas,
        System.Collections.Generic.IEnumerable<LocatorContent> sceneLocators,
        System.Collections.Generic.IEnumerable<AnimatedLevelPartContent>? animatedParts = null)
    {
        // Materialised once because the content is walked three times: by the loop, by Order and
        // by Rests.
        List<AnimatedLevelPartContent> content = animatedParts?.ToList() ?? [];
        foreach (AnimatedLevelPartContent part in content)
        {
            ScenePart scene = new(part);
            // A later part with the same key replaces the earlier one in the table, so the
            // replaced part's content is not found when drawn is built and that slot draws at its
            // rest matrix.
            parts[scene.Key] = scene;

            // Sampled once at the pose the part is authored at.
            scene.Update(0f, Matrix4x4.Identity);
        }

        // Compares by reference so each content object finds exactly the part built from it,
        // whatever Equals the content type defines.
        Dictionary<object, ScenePart> kept = AllParts.ToDictionary<ScenePart, object>(
            p => p.Content, ReferenceEqualityComparer.Instance);
        drawn = [.. TelreLin.Engine.Rendering.LevelParts.Order(content).Select(c => kept.GetValueOrDefault(c))];
        rests = [.. TelreLin.Engine.Rendering.LevelParts.Rests(content).Select<Microsoft.Xna.Framework.Matrix, Matrix4x4>(LevelNavigation.ToNumerics)];

        foreach (TriggerAreaContent area in triggerAreas)
        {
            int key = LegacyStringHash.Lower(area.Name);
            areas[key] = new(
                key,
                area.Name.ToLowerInvariant(),
                Numerics(area.Corner),
                Numerics(area.SideLengths),
                new Quaternion(area.Orientation.X, area.Orientation.Y, area.Orientation.Z, area.Orientation.W));
        }

        // Set after the loop, so an authored area whose hashed name equals Any is replaced by the
        // fallback area.
        areas[Any] = AnyArea;

        foreach (LocatorContent locator in sceneLocators)
        {
            // Duplicate locator names keep the last one read.
            locators[LegacyStringHash.Compute(locator.Name)] = locator;
        }
    }

    /// <summary>The level the scene came from, or null.</summary>
    public LevelModelContent? Model { get; }

    public IEnumerable<ScenePart> Parts => parts.Values;

    /// <summary>
    /// Reuses the caller's list to avoid allocating; it ends with one matrix per draw slot, in draw
    /// order.
    /// </summary>
    public void Placements(List<Matrix4x4> into)
    {
        System.ArgumentNullException.ThrowIfNull(into);

        into.Clear();
        for (int i = 0; i < drawn.Length; i++)
        {
            // A live part gives its current World; a missing one gives the rest matrix from the
            // same index.
            into.Add(drawn[i]?.World ?? rests[i]);
        }
    }

    public void Highlights(List<bool> into)
    {
        System.ArgumentNullException.ThrowIfNull(into);

        into.Clear();
        for (int i = 0; i < drawn.Length; i++)
        {
            into.Add(drawn[i]?.IsHighlighted ?? false);
        }
    }

    /// <summary>The part a script names by a '/'-joined chain, matched case-insensitively.</summary>
    public ScenePart? Part(string path)
    {
        System.ArgumentNullException.ThrowIfNull(path);

        // For example "door/hinge" looks up "door" among top-level parts, then its child "hinge";
        // any missing link yields null.
        string[] chain = path.Split('/');
        ScenePart? part = parts.GetValueOrDefault(LegacyStringHash.Lower(chain[0]));
        for (int i = 1; i < chain.Length && part is not null; i++)
        {
            part = part.Child(LegacyStringHash.Lower(chain[i]));
        }

        return part;
    }

    public IEnumerable<ScenePart> AllParts => parts.Values.SelectMany(p => p.Self());

    public void UpdateParts(float dt)
    {
        foreach (ScenePart part in parts.Values)
        {
            // Top-level parts get the identity as parent.
            part.Update(dt, Matrix4x4.Identity);
        }
    }

    public IEnumerable<ScriptArea> Areas => areas.Values;

    public ScriptArea? Area(int key) => areas.GetValueOrDefault(key);

    public ScriptArea? Area(string name) => Area(LegacyStringHash.Lower(name));

    public Vector3? LocatorPosition(int key) => LocatorTransform(key)?.Translation;

    public float? LocatorRadius(int key) =>
        locators.TryGetValue(key, out LocatorContent? locator) ? locator.Radius : null;

    /// <remarks>A scene locator first, then the first part that carries a locator of that name.</remarks>
    public Matrix4x4? LocatorTransform(int key)
    {
        if (locators.TryGetValue(key, out LocatorContent? locator))
        {
            return LevelNavigation.ToNumerics(locator.Transform);
        }

        // Scene locators win; otherwise parts are searched in table order and the first match is
        // returned.
        foreach (ScenePart part in parts.Values)
        {
            if (part.Locator(key) is { } inside)
            {
                return inside;
            }
        }

        return null;
    }

    /// <summary>A locator's transform, or a random point and heading in a named area, else the identity.</summary>
    public Matrix4x4 Placement(int key, System.Random random)
    {
        System.ArgumentNullException.ThrowIfNull(random);

        if (locators.TryGetValue(key, out LocatorContent? locator))
        {
            return LevelNavigation.ToNumerics(locator.Transform);
        }

        // The "any" key is excluded, so it never yields a random placement and falls through to
        // the locator search and then the identity.
        if (key != Any && Area(key) is { } area)
        {
            // NextSingle lies in [0, 1), so the yaw covers a full turn; 0.25 gives a quarter turn
            // about Y.
            return Matrix4x4.CreateRotationY(random.NextSingle() * MathF.Tau) with
            {
                Translation = area.RandomPoint(random)
            };
        }

        return LocatorTransform(key) ?? Matrix4x4.Identity;
    }

    /// <summary>A transform's -Z column, normalised; a degenerate transform falls back to -Z.</summary>
    public static Vector3 Forward(Matrix4x4 transform)
    {
        // M31..M33 is the third row, which in System.Numerics' row-vector layout is the
        // transformed Z axis.
        Vector3 forward = new(
            -transform.M31,
            -transform.M32,
            -transform.M33);

        // The threshold is a length of 1e-6.
        return forward.LengthSquared() > 0.000000000001f
            ? Vector3.Normalize(forward)
            : -Vector3.UnitZ;
    }

    public void Refill(EntityManager manager)
    {
        ArgumentNullException.ThrowIfNull(manager);

        foreach (ScriptArea area in areas.Values)
        {
            // Only the fallback area is flagged, so Refill can treat it differently from authored
            // areas.
            area.Refill(manager, ReferenceEquals(area, AnyArea));
        }
    }

    /// <summary>
    /// The fallback area has no extent to snap to, so the AI gets no point for it.
    /// </summary>
    Vector3? IAiPlaces.ClosestInArea(int area, Vector3 point) =>
        area == Any ? null : Area(area)?.Closest(point);

    Vector3? IAiPlaces.Locator(int locator) => LocatorPosition(locator);

    private static Vector3 Numerics(Microsoft.Xna.Framework.Vector3 v) => new(v.X, v.Y, v.Z);
}
