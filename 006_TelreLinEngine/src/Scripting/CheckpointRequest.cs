using System.Collections.Generic;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>Creates a checkpoint.</summary>
public sealed record CheckpointRequest(IReadOnlyList<Matrix4x4> SpawnPoints, IReadOnlyList<int> Ignore,
    bool SaveToDisk, bool SpawnFairy) : ScriptRequest;
