using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics;
using TelreLin.Physics.Characters;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Holds once a dialog line has been played — of a point of interest, or the dialog itself.
/// </summary>
public sealed class DialogDoneCondition : ScriptCondition
{
    public string Dialog { get; set; } = "";

    public int InteractIndex { get; set; } = -1;

    /// <summary>
    /// With no dialog system this never holds. InteractIndex -1 is passed through unchanged.
    /// </summary>
    protected override bool Holds(Character sender) => Scene.Game.Dialogs?.IsDone(Hash(Dialog), InteractIndex) ?? false;
}

/// <summary>
/// Holds while a dialog plays — the given one, or any message box.
/// </summary>
public sealed class DialogActiveCondition : ScriptCondition
{
    public string Dialog { get; set; } = "";

    /// <summary>
    /// An empty Dialog or "any" tests for any message box, and other names test that dialog. With
    /// no dialog system this is false.
    /// </summary>
    protected override bool Holds(Character sender) => Scene.Game.Dialogs is { } dialogs
        && (Dialog is "" or "any" ? dialogs.MessageBoxActive : dialogs.IsActive(Hash(Dialog)));
}
