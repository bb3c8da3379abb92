/*
 * Script actions that show or hide the game's health bar; replaying one makes the same call again.
 */
namespace TelreLin.Engine.Scripting;

public sealed class ActivateHealthBarAction : ScriptAction
{
    public override void Replay() => Execute();

    protected override void Execute() => Scene.Game.HealthBar.Activate();
}

public sealed class RemoveHealthBarAction : ScriptAction
{
    public override void Replay() => Execute();

    protected override void Execute() => Scene.Game.HealthBar.Remove();
}
