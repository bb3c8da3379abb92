namespace TelreLin.Engine.Threading;

/// <summary>
/// What a <see cref="LogicLoop{TFrame}"/> runs on its own thread: the game's
/// state, advanced in fixed steps and copied into frames for the renderer.
/// </summary>
/// <typeparam name="TFrame">The snapshot the renderer draws from.</typeparam>
public interface ISimulation<TFrame>
{
    /// <summary>
    /// Advances the state by one step of <paramref name="dt"/> seconds.
    /// </summary>
    void Tick(double dt);

    /// <summary>
    /// Copies what the renderer needs into <paramref name="frame"/>, a frame
    /// that is reused and that nothing else touches while this runs;
    /// <paramref name="timing"/> is the last tick's, for interpolating.
    /// </summary>
    void WriteFrame(TFrame frame, FrameTiming timing);
}
