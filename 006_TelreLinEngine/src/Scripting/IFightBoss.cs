using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// A boss as a <see cref="ScriptBossFight"/> sees it: something that enters the scene at a place,
/// has hit points the fight's bar follows, dies, and hears the script's messages.
/// </summary>
public interface IFightBoss
{
    /// <summary>The hit points left; below zero counts as none.</summary>
    float HitPoints { get; }

    /// <summary>The hit points the boss started with, the whole of its share of the bar.</summary>
    float MaxHitPoints { get; }

    /// <summary>Whether the boss is dead; the fight is won once every joined boss is.</summary>
    bool IsDead { get; }

    /// <summary>Brings the boss into <paramref name="scene"/> at the place <paramref name="at"/>.</summary>
    void Enter(ScriptScene scene, Matrix4x4 at);

    /// <summary>Passes a script's <c>bossMessage</c> on to the boss.</summary>
    void Message(BossMessages message);
}
