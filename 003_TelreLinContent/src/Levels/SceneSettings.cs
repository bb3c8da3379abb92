/*
 * Immutable scene values for indoor state, magnify, room acoustics, post effects, sky, clouds and
 * the kill plane height.
 */
namespace TelreLin.Content.Levels;

using Microsoft.Xna.Framework;

public sealed record SceneSettings(
    bool Indoor, float? Magnify, RoomType RoomType, float ReverbMix,
    FogSettings? Fog, FilterSettings? Filter, BloomSettings? Bloom, RimLightSettings? RimLight, SkyMapSettings? SkyMap, CloudSettings? Clouds,
    float KillPlanePosition)
{
    /// <summary>
    /// Defaults leave fog, sky map and magnify null, give clouds zero intensity and place the kill
    /// plane at -50.
    /// </summary>
    public static SceneSettings Default { get; } = new SceneSettings(
        Indoor: false,
        Magnify: null,
        RoomType: RoomType.StoneRoom,
        ReverbMix: 0f,
        Fog: null,
        Filter: new FilterSettings(1f, 1f, 1f),
        Bloom: new BloomSettings(0.8f, 1.0f, 2.5f),
        RimLight: new RimLightSettings(0.8f, 1.5f, 0.2f),
        SkyMap: null,
        Clouds: new CloudSettings(0f, Vector2.Zero, Vector2.Zero, null, false),
        KillPlanePosition: -50f);
}
