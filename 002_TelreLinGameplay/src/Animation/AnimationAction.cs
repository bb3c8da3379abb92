/*
 * Base for timed actions tied to an animation: each keeps a start and end on the clip's normalized
 * time, checked finite at construction, and a subclass acts in Run and may undo its work in Stop.
 */
using System.Numerics;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Animation;

public abstract class AnimationAction
{
    protected AnimationAction(float start, float end)
    {
        Start = Finite(start, nameof(start));
        End = Finite(end, nameof(end));
    }

    public float Start
    {
        get;
    }

    public float End
    {
        get;
    }

    /// <summary>
    /// CharacterAnimator passes first as true only on the call that starts the action, and false on
    /// the calls that follow while time is still inside the action's window.
    /// </summary>
    public abstract void Run(Character owner, bool first);

    public virtual void Stop(Character owner)
    {
    }

    protected static float Finite(float value, string name)
    {
        if (!float.IsFinite(value))
            throw new ArgumentOutOfRangeException(name, value, "must be finite");
        return value;
    }

    protected static Vector3 Finite(Vector3 value, string name)
    {
        if (!float.IsFinite(value.X) || !float.IsFinite(value.Y) || !float.IsFinite(value.Z))
            throw new ArgumentOutOfRangeException(name, value, "must be finite");
        return value;
    }
}
