/*
 * Script actions that change what the tutorial allows or shows: unlocking or locking an element or
 * cast type, toggling push and darkness, removing the hint and closing the dialog hint. Each lock
 * pair shares one base class whose constructor flag chooses Enable or Disable. The switch actions
 * instead pass a lambda that sets fields on the tutorial state. Every action here overrides Replay
 * to run Execute again.
 */
using TelreLin.Gameplay;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Scripting;

public abstract class ElementLockAction : ScriptAction
{
    private readonly bool enable;

    protected ElementLockAction(bool enable) => this.enable = enable;

    public Elements Element { get; set; }

    public override void Replay()
    {
        Execute();
    }

    protected override void Execute()
    {
        if (enable)
        {
            Scene.Game.Tutorial.Enable(Element);
        }
        else
        {
            Scene.Game.Tutorial.Disable(Element);
        }
    }
}

public sealed class EnableElementAction() : ElementLockAction(true);

public sealed class DisableElementAction() : ElementLockAction(false);

public abstract class CastTypeLockAction : ScriptAction
{
    private readonly bool enable;

    protected CastTypeLockAction(bool enable) => this.enable = enable;

    public ScriptCastType Type { get; set; }

    public override void Replay()
    {
        Execute();
    }

    protected override void Execute()
    {
        if (enable)
        {
            // ScriptCastType is turned into CastType by a plain cast, so the two enums must keep
            // matching underlying values.
            Scene.Game.Tutorial.Enable((CastType)Type);
        }
        else
        {
            Scene.Game.Tutorial.Disable((CastType)Type);
        }
    }
}

public sealed class EnableCastTypeAction() : CastTypeLockAction(true);

public sealed class DisableCastTypeAction() : CastTypeLockAction(false);

public abstract class TutorialSwitchAction(Action<ScriptTutorial> change) : ScriptAction
{
    private readonly Action<ScriptTutorial> change = change;

    public override void Replay()
    {
        Execute();
    }

    protected override void Execute()
    {
        change(Scene.Game.Tutorial);
    }
}

public sealed class EnablePushAction()
    : TutorialSwitchAction(t => t.IsPushDisabled = false);

public sealed class DisablePushAction()
    : TutorialSwitchAction(t => t.IsPushDisabled = true);

public sealed class EnableDarkAction()
    : TutorialSwitchAction(t => t.IsDark = true);

public sealed class DisableDarkAction()
    : TutorialSwitchAction(t => t.IsDark = false);

/// <summary>
/// Removing the hint also turns darkness off, both in one tuple assignment.
/// </summary>
public sealed class RemoveHintAction()
    : TutorialSwitchAction(t => (t.Hint, t.IsDark) = (null, false));

public sealed class RemoveDialogHintAction : ScriptAction
{
    public override void Replay()
    {
        Execute();
    }

    protected override void Execute()
    {
        // Close returns the trigger to run, if any; null and 0 both mean none, matching
        // SetDialogHintAction, which stores 0 for an empty Trigger name.
        var trigger = Scene.Game.Tutorial.Close();
        if (trigger is not (null or 0))
        {
            Scene.ExecuteTrigger(trigger.Value, null);
        }
    }
}
