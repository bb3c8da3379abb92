using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// The world around a script, none of which the level can construct or own: the saved games, who is in it, the
/// content, and the network all of which belong to the application.
/// </summary>
/// <remarks>
/// This bundle, rather than the per-action flag, is what decides whether a script goes through this machinery:
/// the level script driven by nothing at all (the interface preview, a level component in a test) carries none,
/// and so runs exactly as it always ran, with no recording and none of the side effects that belong to a run of
/// levels rather than to a script run in isolation.
/// </remarks>
public sealed record LevelServices(IBestiary? Bestiary = null, IScriptAssets? Assets = null,
	ScriptRegistry? Registry = null, ScriptGame? Game = null, bool Looped = false, int Seed = 0);
