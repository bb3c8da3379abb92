using System.Numerics;

using TelreLin.Content;
using TelreLin.Content.Levels;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Where a level is entered: the last place the last serviced save point asked for.
/// </summary>
/// <remarks>
/// A level's start is small data. It names a scene, which is the identity of a level (a profile's own record of
/// how far it has played is what decides which levels it has available, and those names are these), and the
/// locators wherever was asked for. It is not where one of those locators is: a locator is a flyweight's own
/// (1.7c), so the location has to be a name the scene can give back, rather than an object kept between visits
/// that would have been the flyweight itself. What resolves the name into the local scene's own locators
/// belongs to the level, which knows the scene it built, not to this, which only says.
/// </remarks>
public sealed record SpawnPoint(int Scene, IReadOnlyList<int> Locators, bool SpawnPlayers)
{
	public static SpawnPoint Of(LevelStart start, string firstScene)
	{
		// Only start is checked; firstScene is read only when start.Scene is null.
		ArgumentNullException.ThrowIfNull(start);
		// The record keeps hashes, not names: the scene goes through LegacyStringHash.Lower, each
		// player area through Compute.
		return new(LegacyStringHash.Lower(start.Scene ?? firstScene),
			[.. start.PlayerAreas.Select(LegacyStringHash.Compute)], start.SpawnPlayers);
	}
}
