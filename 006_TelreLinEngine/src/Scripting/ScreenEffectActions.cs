using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Requests a screen flash.
/// </summary>
/// <param name="Duration">Flash length in seconds.</param>
public sealed record FlashRequest(float Duration) : ScriptRequest;

/// <summary>
/// Stops the currently playing music.
/// </summary>
public sealed record StopMusicRequest : ScriptRequest;

/// <summary>
/// Adds a music focus point.
/// </summary>
/// <param name="At">World position the music is drawn toward.</param>
/// <param name="Radius">Drawing radius in world units.</param>
/// <param name="ClearTo">Radius beyond which the focus is cleared.</param>
public sealed record MusicFocusRequest(Vector3 At, float Radius, float ClearTo) : ScriptRequest;

/// <summary>
/// Sets a volume.
/// </summary>
/// <param name="Id"><c>Hash(id)</c>.</param>
/// <param name="Volume">Volume.</param>
public sealed record SetVolumeRequest(int Id, float Volume) : ScriptRequest;

/// <summary>
/// Shows a title card — the level name banner on entering a level, and boss
/// titles.
/// </summary>
/// <param name="Title">Title text.</param>
/// <param name="SubTitle">Subtitle text.</param>
/// <param name="Raw">The strings are literal rather than message-table keys.</param>
/// <param name="DisplayTime">Seconds the card stays fully shown.</param>
/// <param name="FadeIn">Seconds to fade in.</param>
/// <param name="FadeOut">Seconds to fade out.</param>
/// <param name="Alignment">Horizontal alignment.</param>
/// <param name="Boss">Boss title styling.</param>
public sealed record TitleRequest(string? Title, string? SubTitle, bool Raw,
    float DisplayTime, float FadeIn, float FadeOut, char Alignment, bool Boss) : ScriptRequest;
