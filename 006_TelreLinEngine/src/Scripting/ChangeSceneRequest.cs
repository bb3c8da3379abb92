using System;
using System.Collections.Generic;

namespace TelreLin.Engine.Scripting;

/// <summary>Switches to another scene via a transition.</summary>
public sealed record ChangeSceneRequest(string Scene, IReadOnlyList<int> SpawnPoints, ScriptTransition Transition,
    float Time, bool SpawnPlayers, bool SaveNpcs, Action<ScriptScene>? Entered = null) : ScriptRequest;
