/*
 * Describes one particle's start state and behaviour. ParticlePool.Spawn copies it into a slot,
 * and TTL uses the same units as Update's dt.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Particles;

public readonly record struct ParticleSpawn(
    Vector3 Position,
    Vector3 Velocity,
    float Gravity,
    float Drag,
    float TTL,
    float StartSize,
    float EndSize,
    float Rotation,
    float RotationVelocity,
    Vector4 Color,
    byte Sprite,
    bool AlphaBlended,
    bool Hsv,
    bool Colorize,
    bool RotationAligned);
