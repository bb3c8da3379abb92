using TelreLin.Engine.Threading;

namespace TelreLin.Engine;

/// <summary>
/// What a simulation sees of the game that runs it: the latest input and a way
/// to end the game. Both may be used from the simulation's thread.
/// </summary>
public interface IGameHost
{
    /// <summary>
    /// The newest reading of the devices, replaced by the game thread once a frame.
    /// </summary>
    LatestValue<InputState> Input { get; }

    /// <summary>
    /// Asks the game to close; the game thread exits at its next update.
    /// </summary>
    void RequestExit();
}
