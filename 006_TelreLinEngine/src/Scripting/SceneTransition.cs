using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// A scene transition: its kind, time and direction.
/// </summary>
public sealed record SceneTransition(ScriptTransition Kind, float Time, bool Out);
