#region Using Directives

using TelreLin.Gameplay;
using TelreLin.Gameplay.Entities;

#endregion

namespace TelreLin.Engine.Scripting;

/// <summary>
/// What a riddle scene carries across being left and rebuilt:
/// whether the traveller has been inside since load, the scripts' persistent state, and the carried
/// riddle entities.
/// </summary>
public sealed record SceneCheckpoint(bool FirstEntry, ScriptScene.Snapshot Scripts, IReadOnlyList<EntityState> Entities);
