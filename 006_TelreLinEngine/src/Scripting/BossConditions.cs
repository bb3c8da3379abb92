using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics.Characters;
using System;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Holds on a boss at all, then on whatever must hold of it.
/// </summary>
public abstract class BossCondition : ScriptCondition
{
    /// <summary>
    /// With no boss this fails before base.IsMet runs, which is what lets Holds use Boss with the
    /// null-forgiving operator.
    /// </summary>
    public override bool IsMet(Character sender) => Scene.Game.Boss is not null && base.IsMet(sender);

    /// <summary>
    /// This is sealed, so subclasses implement only the boss overload.
    /// </summary>
    protected sealed override bool Holds(Character sender) => Holds(Scene.Game.Boss!);

    protected abstract bool Holds(IScriptBoss boss);
}

/// <summary>
/// Holds while the boss's health compares true against the value.
/// </summary>
public sealed class BossHealthCondition : BossCondition
{
    public CompareMethod CompareMethod { get; set; }

    public float Value { get; set; }

    /// <summary>
    /// Equal allows a 1e-6 difference, so 0.5000004 counts as 0.5. An unknown method never holds.
    /// </summary>
    protected override bool Holds(IScriptBoss boss) => CompareMethod switch
    {
        CompareMethod.Less => boss.NormalizedHealth < Value,
        CompareMethod.Equal => MathF.Abs(boss.NormalizedHealth - Value) <= 1e-6f,
        CompareMethod.Greater => boss.NormalizedHealth > Value,
        _ => false
    };
}

/// <summary>
/// Holds once the boss is dead.
/// </summary>
public sealed class BossDeadCondition : BossCondition
{
    protected override bool Holds(IScriptBoss boss) => boss.Dead;
}
