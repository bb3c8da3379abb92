using TelreLin.Engine.Audio;

namespace TelreLin.Game.Menu
{
    /// <summary>The line read for one page of the tome: the key of its text and the sound cue that reads it.</summary>
    public sealed record Narration(string TextKey, ISoundCue? Cue);
}
