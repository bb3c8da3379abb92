/*
 * Looks up the hashed Id in the scene and disables it only when it is a ScriptInteractable;
 * missing or other objects are left alone. Replay runs the same step.
 */
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics.Characters;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Makes a point of interest non-interactable.
/// </summary>
public sealed class DisablePoiAction : ScriptAction
{
    public string Id { get; set; } = "";

    public override void Replay() => Execute();

    protected override void Execute()
    {
        if (Scene.Find(Hash(Id)) is ScriptInteractable interactable)
        {
            interactable.Enabled = false;
        }
    }
}
