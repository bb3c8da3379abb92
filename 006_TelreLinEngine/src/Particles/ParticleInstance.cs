using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Particles;

/// <summary>
/// One particle as the particle effect reads it from the instance stream, 56 bytes: the fields lie
/// in the order and at the offsets of <c>ParticlePass</c>'s record declaration, so the pool's array
/// is uploaded as it is. <see cref="ParticlePool"/> moves the fields in place each update.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct ParticleInstance
{
    /// <summary>Where the particle is, in world space (offset 0, with <see cref="Rotation"/>).</summary>
    public Vector3 Position;

    /// <summary>The sprite's turn about the view axis, in radians.</summary>
    public float Rotation;

    /// <summary>The sprite's half size; 0 for a dead slot, which then draws nothing (offset 16).</summary>
    public float Radius;

    /// <summary>How far through its life the particle is, 0 to 1.</summary>
    public float NormalizedLifetime;

    /// <summary>The particle's colour, or its hue, saturation and value for an HSV emitter (offset 24).</summary>
    public Vector4 Color;

    /// <summary>The sprite's index across the four sheets (offset 40, with the three flags).</summary>
    public byte Sprite;

    /// <summary>1 when the particle is alpha blended rather than added.</summary>
    public byte AlphaBlended;

    /// <summary>50 for an HSV colour, plus 5 when it colourises the sprite.</summary>
    public byte HsvColorize;

    /// <summary>1 when the sprite turns to face along its velocity.</summary>
    public byte RotationAligned;

    /// <summary>The particle's velocity, in units a second (offset 44).</summary>
    public Vector3 Velocity;
}
