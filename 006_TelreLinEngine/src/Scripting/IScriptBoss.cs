namespace TelreLin.Engine.Scripting;

/// <summary>
/// The boss fight as the level's conditions and its health bar read it (<see cref="ScriptGame.Boss"/>).
/// </summary>
public interface IScriptBoss
{
    /// <summary>The bosses' remaining life as a share of their maxima, from 0 to 1.</summary>
    float NormalizedHealth { get; }

    /// <summary>Whether every boss of the fight is dead.</summary>
    bool Dead { get; }
}
