using System.Numerics;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting;

/// <summary>Starts a dialog.</summary>
public sealed record StartDialogRequest(int Dialog, Character Speaker, Vector3? At, Vector2? OnScreen, bool ForceOnScreen,
    Character? Interactor = null) : ScriptRequest;
