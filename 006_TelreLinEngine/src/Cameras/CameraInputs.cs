using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Cameras;

/// <summary>
/// What the level's state says about where the camera should go.
/// </summary>
public sealed record CameraInputs
{
    /// <summary>
    /// The shared zoom target, or null for no players at all.
    /// </summary>
    public Vector3? Players { get; init; }

    /// <summary>The focus the camera last pointed at.</summary>
    public Vector3? Followed { get; init; }

    /// <summary>The local players alone.</summary>
    public IReadOnlyList<Vector3> LocalPlayers { get; init; } = Array.Empty<Vector3>();

    /// <summary>No inputs at all.</summary>
    public static CameraInputs None { get; } = new();
}
