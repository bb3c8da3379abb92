using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TelreLin.Content;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// The per-level counters and timers that scripts read and write, with a snapshot that
/// can be saved and restored.
/// </summary>
public sealed class ScriptLevel
{
	readonly Dictionary<int, int> counters = [];
	readonly List<Clock> timers = [];
	readonly List<Clock> played = [];

	/// <summary>The active-task accounting, separate so a snapshot restore does not rewind it.</summary>
	public ScriptStage Stage { get; } = new();

	/// <summary>Captures the counters and both timer lists.</summary>
	public Snapshot Save()
	{
		var counters = new Dictionary<int, int>(this.counters);
		var timers = new List<(int Id, float Time, bool Paused)>();
		// Timers are stored as value tuples, not Clock references, because a saved Clock would
		// keep ticking with the live level.
		timers.AddRange(this.timers.Select(static t => (t.Id, t.Time, t.Paused)));
		var played = new List<(int Id, float Time, bool Paused)>();
		played.AddRange(this.played.Select(static t => (t.Id, t.Time, t.Paused)));
		return new(
			counters,
			[.. timers],
			[.. played]);
	}

	public void Load(Snapshot snapshot)
	{
		ArgumentNullException.ThrowIfNull(snapshot);

		// Replaces rather than merges: counters missing from the snapshot read as zero again.
		counters.Clear();
		foreach (var (id, value) in snapshot.Counters)
			counters[id] = value;

		this.timers.Clear();
		this.timers.AddRange(snapshot.Timers.Select(static t => new Clock(t.Id, t.Time) { Paused = t.Paused }));
		this.played.Clear();
		this.played.AddRange(snapshot.Played.Select(static t => new Clock(t.Id, t.Time) { Paused = t.Paused }));
	}

	public int Counter(int id) => counters.GetValueOrDefault(id);

	public void SetCounter(int id, int value) => counters[id] = value;

	/// <summary>
	/// An unknown id starts at zero: AddToCounter(5, 3) on a fresh level sets counter 5 to 3.
	/// </summary>
	public void AddToCounter(int id, int value) => counters[id] = Counter(id) + value;

	/// <summary>Creates the timer only if the chosen list has none with that id yet.</summary>
	public void AddTimer(int id, bool played, float value)
	{
		var clocks = played ? this.played : timers;
		// An existing timer keeps its time; an id held by the other list is still added here.
		if (clocks.All(t => t.Id != id))
			clocks.Add(new Clock(id, value));
	}

	/// <summary>
	/// Unknown ids read as zero, and SetTimer and PauseTimer ignore them.
	/// </summary>
	public float Timer(int id) => Find(id)?.Time ?? 0;

	public void SetTimer(int id, float value)
	{
		var timer = Find(id);
		if (timer is not null)
			timer.Time = value;
	}

	public void PauseTimer(int id, bool paused)
	{
		var timer = Find(id);
		if (timer is not null)
			timer.Paused = paused;
	}

	/// <summary>
	/// Advances the unpaused timers.  Played timers stand still during a cutscene; the
	/// others always run.
	/// </summary>
	public void Update(float dt, bool inCutscene)
	{
		if (!inCutscene)
			Tick(played, dt);

		Tick(timers, dt);
	}

	static void Tick(List<Clock> clocks, float dt)
	{
		foreach (var timer in clocks)
		{
			if (!timer.Paused)
				timer.Time += dt;
		}
	}

	/// <summary>
	/// The played list is searched first, so an id present in both lists resolves to the played
	/// timer.
	/// </summary>
	Clock? Find(int id) => played.Find(t => t.Id == id) ?? timers.Find(t => t.Id == id);

	/// <summary>
	/// A copy of the counters and of both timer lists, each timer as its id, time and
	/// paused flag.
	/// </summary>
	public sealed record Snapshot(
		IReadOnlyDictionary<int, int> Counters,
		IReadOnlyList<(int Id, float Time, bool Paused)> Timers,
		IReadOnlyList<(int Id, float Time, bool Paused)> Played);

	sealed class Clock(int id, float time)
	{
		public int Id { get; } = id;
		public float Time { get; set; } = time;
		public bool Paused { get; set; }
	}
}
