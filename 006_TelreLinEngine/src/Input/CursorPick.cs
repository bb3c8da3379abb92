using System.Numerics;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Engine.Input;

/// <summary>
/// What a pointer is over and how it got there.
/// </summary>
/// <remarks>
/// A ray through the world and the ground point where that ray meets the
/// floor, which is all a mouse pick is: the ground is the aim point for a
/// spell and the segment is the pick's line.
/// </remarks>
public readonly record struct CursorPick(Segment Ray, Vector3 Ground);
