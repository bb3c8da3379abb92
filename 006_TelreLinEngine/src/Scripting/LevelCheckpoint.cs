using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Everything that constitutes "the state of the level". A checkpoint survives only as long as the host, so
/// the host keeps a copy (1.7e); the snapshots of the live level, all at the boundaries of one instant.
/// </summary>
/// <remarks>
/// Only the instant matters, not the payload. A level is not a value: it is periodic, it lies and reads as if
/// discontinuous (1.7c), it is paced by objects neither the level nor the scene owns, and every particle is an
/// instance with its own random draws. Serialising all of that into something deterministic would be a
/// re-implementation of the level engine that would then have to be kept in lock-step with it. So restoration
/// always rebuilds the instance, from content and from the saved parameters, and only then is adjusted.<p/>
/// The script that caused the event is never part of the state: both failures it could be, resuming in the
/// middle of it and re-running it, are unacceptable, and re-running it is better of the two.
/// </remarks>
public sealed record LevelCheckpoint(int Scene, ScriptLevel.Snapshot Level,
	IReadOnlyDictionary<int, SceneCheckpoint> Scenes, IReadOnlyList<Matrix4x4> SpawnPoints,
	IReadOnlyList<int> Ignored, ulong UnlockedMagicks)
{
	/// <summary>
	/// Set only through an initializer, never by the positional constructor, so a checkpoint built
	/// without one has null here; record equality and `with` still include it.
	/// </summary>
	public object? Dialogs { get; init; }

	public object? Sounds { get; init; }

	/// <summary>
	/// Left unset, this is (false, false).
	/// </summary>
	public (bool, bool) Sections { get; init; }
}
