/*
 * Checks CampaignSaves, a fixed number of campaign slots kept as JSON with a checkpoint per slot.
 * Each test gets its own temporary root, which Dispose removes. A load reads back what Set and
 * SetCheckpoint wrote, out-of-range values are clamped, and an unreadable file gives all-empty
 * slots. CampaignSlot.Completed advances a save to the next chapter.
 */
using TelreLin.Engine.Scripting;
using TelreLin.Game.Menu;
using Xunit;

namespace TelreLin.Tests.Game;

/// <summary>The three campaign slots and their checkpoints on disk.</summary>
public sealed class CampaignSavesTests : IDisposable
{
	readonly string root = Directory.CreateTempSubdirectory("telrelin-saves-").FullName;

	public void Dispose() => Directory.Delete(root, recursive: true);

	string Path => System.IO.Path.Combine(root, "saves", "campaign.json");

	[Fact]
	public void SlotsAndCheckpointsAreWrittenAndReadBack()
	{
		CampaignSaves saves = CampaignSaves.Load(Path);
		Assert.All(Enumerable.Range(0, CampaignSaves.Slots), slot => Assert.Null(saves[slot]));

		saves.Set(1, new CampaignSlot(2, 4, Looped: true, Seconds: 125.5));
		saves.SetCheckpoint(1, new SavedCheckpoint { LevelHash = "level" });

		CampaignSaves read = CampaignSaves.Load(Path);
		Assert.Null(read[0]);
		Assert.Equal(new CampaignSlot(2, 4, true, 125.5), read[1]);
		Assert.True(read.HasCheckpoint(1));
		Assert.Equal("level", read.Checkpoint(1)?.LevelHash);

		// Emptying a slot takes its checkpoint with it.
		read.Set(1, null);
		// Set with null is written straight away: a fresh Load sees the slot empty, and the
		// in-memory copy has lost its checkpoint.
		Assert.Null(CampaignSaves.Load(Path)[1]);
		Assert.False(read.HasCheckpoint(1));
	}

	[Fact]
	public void SlotsReadAreClampedIntoTheChapters()
	{
		Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
		File.WriteAllText(Path, """[ { "Chapter": 500, "Reached": 2, "Looped": false, "Seconds": -3 }, null, null, { "Chapter": 1, "Reached": 1 } ]""");

		CampaignSlot? slot = CampaignSaves.Load(Path)[0];

		// Chapter 500 clamps to the last index, Reached is raised to that chapter, and the
		// negative seconds become 0.
		Assert.Equal(new CampaignSlot(Chapters.Count - 1, Chapters.Count - 1, false, 0), slot);
	}

	[Fact]
	public void UnreadableSavesAreThreeEmptySlots()
	{
		Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
		File.WriteAllText(Path, "[ { \"Chapter\": ");

		CampaignSaves saves = CampaignSaves.Load(Path);

		Assert.All(Enumerable.Range(0, CampaignSaves.Slots), slot => Assert.Null(saves[slot]));
	}

	[Fact]
	public void AWonChapterMovesOnAndTheLastLoopsBack()
	{
		// Completed moves the chapter up by one and raises Reached to match it.
		Assert.Equal(new CampaignSlot(3, 3), new CampaignSlot(2, 2).Completed());
		// Going back to an earlier chapter keeps how far the save had reached.
		Assert.Equal(new CampaignSlot(3, 7), new CampaignSlot(2, 7).Completed());
		// Completing the last chapter starts over at 0, keeps Reached at the last chapter and sets
		// Looped.
		Assert.Equal(new CampaignSlot(0, Chapters.Count - 1, Looped: true), new CampaignSlot(Chapters.Count - 1, Chapters.Count - 1).Completed());
	}
}
