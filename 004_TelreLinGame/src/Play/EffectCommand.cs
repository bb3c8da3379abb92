using System.Collections.Concurrent;
using System.Numerics;
using TelreLin.Engine.Particles;

namespace TelreLin.Game.Play;

/// <summary>
/// One unit of work bound for the render thread: a command is a typed
/// record naming *intent* — start this effect, stop it, emit one burst — and deliberately
/// carries only values and string ids, never a live object, so the play thread can never
/// hold a reference the render thread might be mid-way through changing.
/// </summary>
public readonly record struct EffectCommand(
    EffectCommandKind Kind, long Id, string Effect, Matrix4x4 World, ParticleSpawn Particle = default);
