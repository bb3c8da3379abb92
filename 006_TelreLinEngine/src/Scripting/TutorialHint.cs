using Microsoft.Xna.Framework;
using TelreLin.Gameplay;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// A request to show one of the in-game tutorial hints.
/// </summary>
public sealed record TutorialHint(
    string Key, bool ForController, HintAnimations Animation, HintPosition Position);
