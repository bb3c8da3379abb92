using System.Numerics;
using TelreLin.Content;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Something a scene asks for that only the host can do. Actions never touch the
/// stage or the camera themselves because a client running the same scene through
/// rebuilds the same action, and neither of those is sent to it.
/// </summary>
public abstract record ScriptRequest;

/// <summary>
/// Asks for a cue from a sound bank to be played.
/// </summary>
public sealed record PlaySoundRequest(
    int Id,
    SoundBanks Bank,
    string Cue,
    float? Volume,
    Vector3? At,
    float Radius,
    bool Apply3D) : ScriptRequest;
