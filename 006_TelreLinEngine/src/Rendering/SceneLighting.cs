using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;

namespace TelreLin.Engine.Rendering;

/// <summary>The sun of a level. Still per-level data – it rides on the mood
/// entity and dies with the level scene; meshes reference it, never own it.</summary>
public sealed record DirectionalLighting(
    Vector3 Direction, Vector3 Diffuse, Vector3 Ambient, float Specular,
    int ShadowMapSize = 0);

/// <summary>A level point light. Same ownership rule as <see cref="DirectionalLighting"/>.</summary>
public sealed partial record PointLighting
{
    public BoundingSphere Bounds => new(Position, Radius);
}

/// <summary>A level spot light. <paramref name="Direction"/> is toward the target.</summary>
public sealed record SpotLighting(
    Vector3 Position, Vector3 Direction, float Range, float Cutoff, float Sharpness,
    bool Attenuation, Vector3 Diffuse, Vector3 Ambient, float Specular,
    int ShadowMapSize = 0)
{
    /// <summary>
    /// When the direction is within about 25 degrees of vertical (|dot| &gt;= 0.9 for a unit
    /// vector), Up is nearly parallel to it and would give a degenerate basis, so Forward serves as
    /// the up hint instead.
    /// </summary>
    public Matrix World =>
        Matrix.CreateWorld(Position, Direction,
            MathF.Abs(Vector3.Dot(Direction, Vector3.Up)) >= 0.9f ? Vector3.Forward : Vector3.Up);
}

/// <summary>Scene-wide fog. Disabled when <see cref="Enabled"/> is false.</summary>
public sealed record SceneFog(bool Enabled, float Start, float End, Vector3 Color);

/// <summary>
/// Pure mappings from level content to engine lighting. The renderer picks the
/// first sun.
/// </summary>
public static class SceneLighting
{
    /// <summary>Fallback sun: a constant neutral ambient plus a sun
    /// to give surfaces slope-dependent shading instead of flat fill.</summary>
    public static DirectionalLighting Default { get; } = new(
        Direction: Vector3.Normalize(new Vector3(-0.3f, -1f, -0.5f)),
        Diffuse: new Vector3(0.9f, 0.9f, 0.9f),
        Ambient: new Vector3(0.35f, 0.35f, 0.35f),
        Specular: 0.3f);

    /// <summary>
    /// The sun for the level (first directional light with a valid direction),
    /// or <see cref="Default"/> when the level has none.
    /// </summary>
    public static DirectionalLighting Sun(IEnumerable<LevelLightContent> lights)
    {
        ArgumentNullException.ThrowIfNull(lights);

        // SunOf only accepts a non-zero direction, so the Normalize below cannot divide by zero.
        var sun = SunOf(lights);
        return sun is null
            ? Default
            : new DirectionalLighting(
                Vector3.Normalize(sun.Direction), sun.DiffuseColor, sun.AmbientColor,
                sun.SpecularAmount, ShadowSize(sun));
    }

    /// <summary>All usable point lights of a level.</summary>
    public static IReadOnlyList<PointLighting> PointLights(IEnumerable<LevelLightContent> lights)
    {
        ArgumentNullException.ThrowIfNull(lights);

        // Point shadows are capped twice: first at MaxShadowMapSize in ShadowSize, then at
        // MaxLightShadowMapSize. For example, 2048 requested gives 1024.
        return lights.Where(IsPoint)
            .Select(l => new PointLighting(l.Position, l.Range, l.DiffuseColor, l.AmbientColor,
                l.SpecularAmount, Math.Min(ShadowSize(l), MaxLightShadowMapSize)))
            .ToArray();
    }

    /// <summary>All usable spot lights of a level.</summary>
    public static IReadOnlyList<SpotLighting> SpotLights(IEnumerable<LevelLightContent> lights)
    {
        ArgumentNullException.ThrowIfNull(lights);

        // A spot light whose range is at or below MinShadowRange never casts, whatever it
        // requests. Otherwise it gets the same two caps as point lights.
        return lights.Where(IsSpot)
            .Select(l => new SpotLighting(l.Position, Vector3.Normalize(l.Direction), l.Range,
                l.CutoffAngle, l.Sharpness, l.UseAttenuation, l.DiffuseColor, l.AmbientColor,
                l.SpecularAmount, ShadowMapSize: l.Range > MinShadowRange
                    ? Math.Min(ShadowSize(l), MaxLightShadowMapSize)
                    : 0))
            .ToArray();
    }

    /// <summary>
    /// Upper bound for any shadow map. In practice only the sun can reach it, because point and
    /// spot lights are clamped further.
    /// </summary>
    public const int MaxShadowMapSize = 4096;

    /// <summary>Point/spot lights keep a smaller cap.</summary>
    public const int MaxLightShadowMapSize = 1024;

    const float MinShadowRange = 0.02f;

    /// <summary>The raw sun record, or null when the level has none.</summary>
    public static LevelLightContent? SunOf(IEnumerable<LevelLightContent> lights) =>
        lights.FirstOrDefault(l =>
            l.Type == LevelLightType.Directional && l.Direction.LengthSquared() > 0);

    /// <summary>
    /// A point light needs a finite positive range; lights with an
    /// infinite/NaN range are dropped.
    /// </summary>
    public static bool IsPoint(LevelLightContent light) =>
        light.Type == LevelLightType.Point && float.IsFinite(light.Range) && light.Range > 0f;

    /// <summary>
    /// Direction must be non-zero and finite so Normalize in SpotLights is defined. The cutoff must
    /// lie in (0, π/2], so a cone never opens past a hemisphere.
    /// </summary>
    public static bool IsSpot(LevelLightContent light) =>
        light.Type == LevelLightType.Spot &&
        float.IsFinite(light.Range) && light.Range > 0f &&
        light.Direction.LengthSquared() > 0 && float.IsFinite(light.Direction.LengthSquared()) &&
        light.CutoffAngle > 0 &&
        light.CutoffAngle <= MathF.PI / 2f;

    /// <summary>
    /// Shadow map size to render for a light; 0 means the light does not cast.
    /// </summary>
    static int ShadowSize(LevelLightContent light)
    {
        // A light casts only when flagged and given a positive size. For example, 8192 becomes
        // 4096, and a negative size gives 0 even with CastShadows set.
        if (!light.CastShadows || light.ShadowMapSize <= 0)
            return 0;

        return Math.Min(light.ShadowMapSize, MaxShadowMapSize);
    }

    /// <summary>Level fog; identity (disabled) for absent settings or no distance range.</summary>
    public static SceneFog Fog(SceneSettings? settings)
    {
        var fog = settings?.Fog;
        // Written as !(End > Start) so that a NaN bound also disables fog, since every comparison
        // with NaN is false. Equal bounds disable it too.
        if (fog is null || !(fog.End > fog.Start))
            return new SceneFog(false, 0, 0, Vector3.Zero);

        return new SceneFog(true, fog.Start, fog.End, new Vector3(fog.Color.X, fog.Color.Y, fog.Color.Z));
    }
}
