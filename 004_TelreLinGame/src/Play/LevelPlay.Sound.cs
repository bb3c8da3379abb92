/*
 * Creates a sound director once a sound system is given, routes script requests and frame steps to
 * it, and disposes it on the way out, along with the system when the level owns it.
 */
using System;
using TelreLin.Engine.Audio;
using TelreLin.Engine.Cameras;
using TelreLin.Engine.Scripting;

namespace TelreLin.Game.Play
{
    /// <summary>The sound playback.</summary>
    public sealed partial class LevelPlay
    {
        public SoundDirector Sound { get; private set; }

        /// <remarks>
        /// Until this is called, the level plays no sound.
        /// </remarks>
        public void Hear(SoundSystem sounds, bool owned = true)
        {
            ArgumentNullException.ThrowIfNull(sounds);
            // A second call throws.
            if (Sound is not null) throw new InvalidOperationException("the level is heard already");
            Sound = new SoundDirector(sounds, World, Level);
            ownsSounds = owned;
            Level.Game.Sounds = Sound;
        }

        bool TakeSound(ScriptRequest request) => Sound?.Take(request) ?? false;

        void StepSound(float dt) => Sound?.Update(dt, Camera);

        void DisposeSound()
        {
            if (Sound is not { } director) return;
            director.Dispose();
            // A caller that shares its sound system passes owned false, so the system outlives the
            // level.
            if (ownsSounds) director.Sounds.Dispose();
        }
    }
}
