/*
 * Checks MapCutsceneReader, which reads cutscenes keyed by level from XML, and MapCutscene.Camera,
 * which gives the map camera's position and zoom at a time. Keys may come in any order, and
 * element and attribute names in any case. Position and zoom keep separate key lists, and a sound
 * path selects its bank. Malformed files throw InvalidDataException.
 */
using System.Numerics;
using System.Text;
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using Xunit;

namespace TelreLin.Tests.Game;

/// <summary>The chapters' map cutscenes, read from Levels/Cutscenes.xml, and their camera.</summary>
public sealed class MapCutsceneTests
{
	static IReadOnlyDictionary<int, MapCutscene> Read(string xml) =>
		MapCutsceneReader.Read(new MemoryStream(Encoding.UTF8.GetBytes(xml)));

	[Fact]
	public void CutscenesAreReadByLevelAndTheCameraEasesFromKeyToKey()
	{
		var cutscenes = Read("""
			<?xml version="1.0" encoding="utf-8"?>
			<Cutscenes>
			  <!-- keys in any order -->
			  <Cutscene level="2" sound="music/cuts_ch3" subtitles="#cutscene_ch3">
			    <CameraEvent time="10" position="1200,400" />
			    <CameraEvent time="0" position="1000,300" zoom="1" />
			    <cameraevent TIME="4" zoom="3" />
			  </Cutscene>
			  <Cutscene level="5" duration="7.5" sound="cuts_ch6" />
			</Cutscenes>
			""");

		MapCutscene second = cutscenes[2];
		// With no duration attribute, Duration is the last key time, 10. The music/ prefix selects
		// the Music bank and leaves the cue name.
		Assert.Equal((SoundBanks.Music, "cuts_ch3", "#cutscene_ch3", 10f), (second.Bank, second.Cue, second.Subtitles, second.Duration));
		// Only two keys carry a position, sorted by time, so the zoom-only key at 4 is not among
		// them.
		Assert.Equal([0f, 10f], second.Position.Select(k => k.Time));
		// Before the first key the camera holds the first position and zoom.
		Assert.Equal((new Vector2(1000, 300), 1f), second.Camera(-1));
		// Half way between two keys the eased move is half done, and past the last key it holds.
		Assert.Equal((new Vector2(1100, 350), 3f), second.Camera(5));
		// At 2, halfway between the zoom keys at 0 and 4, the zoom is halfway from 1 to 3.
		Assert.Equal(2f, second.Camera(2).Zoom, 3);
		Assert.Equal((new Vector2(1200, 400), 3f), second.Camera(60));

		MapCutscene sixth = cutscenes[5];
		Assert.Equal((SoundBanks.Default, "cuts_ch6", 7.5f), (sixth.Bank, sixth.Cue, sixth.Duration));
		// Without keys the whole map is shown.
		Assert.Equal((new Vector2(1024, 1024), 0.5f), sixth.Camera(3));
	}

	/// <summary>
	/// The cases are a repeated level, a missing level, a key without time, an unknown child
	/// element, a one-number position, the wrong root element and an unclosed document.
	/// </summary>
	[Theory]
	[InlineData("<Cutscenes><Cutscene level=\"1\"/><Cutscene level=\"1\"/></Cutscenes>")]
	[InlineData("<Cutscenes><Cutscene/></Cutscenes>")]
	[InlineData("<Cutscenes><Cutscene level=\"1\"><CameraEvent position=\"1,2\"/></Cutscene></Cutscenes>")]
	[InlineData("<Cutscenes><Cutscene level=\"1\"><Camera time=\"0\"/></Cutscene></Cutscenes>")]
	[InlineData("<Cutscenes><Cutscene level=\"1\"><CameraEvent time=\"0\" position=\"1\"/></Cutscene></Cutscenes>")]
	[InlineData("<Levels/>")]
	[InlineData("<Cutscenes>")]
	public void AFileThatDoesNotReadIsInvalidData(string xml) =>
		Assert.Throws<InvalidDataException>(() => Read(xml));
}
