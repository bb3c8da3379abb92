using System.Numerics;
using TelreLin.Content.Magicka;

namespace TelreLin.Content.Levels;

/// <summary>
/// A chapter's map cutscene (one <c>Cutscene</c> of <c>Levels/Cutscenes.xml</c>): the camera's way
/// over the campaign map, keyed in time, and the narration read over it with its subtitle.
/// </summary>
/// <param name="Position">Where the camera looks on the map, in the map's pixels, by time.</param>
/// <param name="Zoom">How many page pixels a map pixel is drawn at, by time.</param>
/// <param name="Duration">How long the map is shown, in seconds, before the cutscene may end.</param>
/// <param name="Bank">The sound bank of the narration's cue.</param>
/// <param name="Cue">The narration's cue, or null when the cutscene is silent.</param>
/// <param name="Subtitles">The string key of the narration's words, or null when none are shown.</param>
public sealed record MapCutscene(
    IReadOnlyList<CameraKey<Vector2>> Position,
    IReadOnlyList<CameraKey<float>> Zoom,
    float Duration,
    SoundBanks Bank,
    string? Cue,
    string? Subtitles)
{
    /// <summary>The map's side in pixels; with no key of its own the camera shows it whole.</summary>
    private const float MapSize = 2048f;

    /// <summary>The page's side the map is drawn on, which the whole map is fitted to.</summary>
    private const float PageSize = 1024f;

    /// <summary>
    /// Where the camera is at <paramref name="time"/> seconds into the map: each of its position and
    /// zoom eased from key to key (<see cref="SmoothStep"/>), held at the first key before it and at
    /// the last after it. Without keys the camera rests on the map's middle at the zoom that fits
    /// the whole map on the page.
    /// </summary>
    public (Vector2 Offset, float Zoom) Camera(float time) =>
        (At(Position, time, new Vector2(MapSize / 2f), Vector2.Lerp),
         At(Zoom, time, PageSize / MapSize, float.Lerp));

    /// <summary>
    /// The eased step from <paramref name="value1"/> to <paramref name="value2"/>: the amount is held
    /// to 0..1 and eased in and out (3t² - 2t³), so a move starts and stops gently.
    /// </summary>
    public static float SmoothStep(float value1, float value2, float amount)
    {
        float t = Math.Clamp(amount, 0f, 1f);
        return value1 + (value2 - value1) * t * t * (3f - 2f * t);
    }

    /// <summary>
    /// The value of the keys at <paramref name="time"/>; the keys are in time order, as the reader
    /// leaves them.
    /// </summary>
    private static T At<T>(IReadOnlyList<CameraKey<T>> keys, float time, T none, Func<T, T, float, T> lerp)
    {
        if (keys.Count == 0)
            return none;
        // Before the first key (or at a time that is not a number) the first key holds.
        if (!(time > keys[0].Time))
            return keys[0].Value;
        for (int key = 1; key < keys.Count; key++)
        {
            if (time < keys[key].Time)
            {
                // Past the first key, so the earlier key's time is below this one's: no division
                // by zero.
                CameraKey<T> from = keys[key - 1];
                float amount = (time - from.Time) / (keys[key].Time - from.Time);
                return lerp(from.Value, keys[key].Value, SmoothStep(0f, 1f, amount));
            }
        }
        return keys[^1].Value;
    }
}
