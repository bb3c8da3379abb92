// A stand-in for FNA (the XNA 4.0 framework): the game's clock as Update and Draw see it.
namespace Microsoft.Xna.Framework;

/// <summary>
/// The time handed to <see cref="Game.Update"/> and <see cref="Game.Draw"/>: the game time since
/// the loop started and the time this step covers.
/// </summary>
public class GameTime
{
    /// <summary>A clock at <paramref name="totalGameTime"/>, one step of <paramref name="elapsedGameTime"/> on.</summary>
    public GameTime(TimeSpan totalGameTime, TimeSpan elapsedGameTime, bool isRunningSlowly = false)
    {
        TotalGameTime = totalGameTime;
        ElapsedGameTime = elapsedGameTime;
        IsRunningSlowly = isRunningSlowly;
    }

    /// <summary>The game time since the loop started (on a fixed step, the sum of the steps run).</summary>
    public TimeSpan TotalGameTime { get; internal set; }

    /// <summary>The time this Update or Draw covers.</summary>
    public TimeSpan ElapsedGameTime { get; internal set; }

    /// <summary>Whether a fixed-step loop has fallen behind and is running several updates per draw.</summary>
    public bool IsRunningSlowly { get; internal set; }
}
