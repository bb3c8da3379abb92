/*
 * playSound actions in a scene. Each fired playSound becomes a request on the scene's stage,
 * naming its id hash, bank and cue. A cue is split on "/" when the scene is read.
 */
using System.IO;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Scripting;
using Xunit;

namespace TelreLin.Tests.Engine;

public class ScriptSoundTests
{
    [Fact]
    public void PlaySoundAsksForTheCueOfTheBankItNames()
    {
        ScriptScene scene = ScriptTestLevel.Run("""
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="tune">
                <Then>
                  <playSound cue="Music/Theme" id="song"/>
                  <playSound cue="creak"/>
                </Then>
              </Trigger>
            </Scene>
            """);

        scene.Update(0.1f);

        // Requests pile up on the stage until taken; they come back in the order the actions ran.
        var played = scene.Stage.TakeRequests().OfType<PlaySoundRequest>().ToList();
        Assert.Equal(2, played.Count);
        // A named sound is kept under its name's hash; a cue alone is a one-off from the misc bank.
        Assert.Equal((ScriptScene.Hash("song"), SoundBanks.Music, "theme"), (played[0].Id, played[0].Bank, played[0].Cue));
        Assert.Equal((0, SoundBanks.Misc, "creak"), (played[1].Id, played[1].Bank, played[1].Cue));
    }

    [Fact]
    public void CueWithTooManyPartsFailsTheLevelLoad()
    {
        // A cue of three parts is rejected while the scene is read, so no request is ever made for
        // it.
        var error = Assert.Throws<InvalidDataException>(() => ScriptTestLevel.Run("""
            <Scene>
              <Model>levels/test/model</Model>
              <Trigger id="tune"><Then><playSound cue="music/theme/again"/></Then></Trigger>
            </Scene>
            """));
        Assert.Contains("playSound", error.Message);
    }
}
