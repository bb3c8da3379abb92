/*
 * Stores up to a fixed number of particles in two parallel arrays: render records exposed to
 * callers, and private simulation data per slot. Free slots sit in a priority queue keyed by
 * index, so Spawn always takes the lowest free slot and live particles stay packed near the front.
 * LastActive bounds the Update loop, which ages, moves and resizes each live slot. Expired slots
 * go back to the queue, and the tail of dead slots is trimmed.
 */
using System.Runtime.CompilerServices;

namespace TelreLin.Engine.Particles;

public sealed class ParticlePool
{
    public const int DefaultCapacity = 32768;

    /// <summary>
    /// The highest slot index that may be live, or -1 when none are.
    /// </summary>
    public int LastActive { get; private set; } = -1;

    private readonly ParticlePool.Logic[] logic;
    private readonly PriorityQueue<int, int> free = new PriorityQueue<int, int>();

    private readonly ParticleInstance[] instances;

    public ParticlePool(int capacity = DefaultCapacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        instances = new ParticleInstance[capacity];
        logic = new ParticlePool.Logic[capacity];
        Clear();
    }


    public ReadOnlySpan<ParticleInstance> Instances => instances;

    internal ParticleInstance[] Records => instances;

    public void Clear()
    {
        LastActive = -1;
        free.Clear();
        // Each index is its own priority, so the queue yields ascending indices.
        free.EnqueueRange(Enumerable.Range(0, instances.Length).Select(i => (i, i)));
        // A TTL below zero marks a slot as free.
        Array.Fill(logic, new ParticlePool.Logic { TTL = -1 });
    }

    public void Spawn(in ParticleSpawn particle)
    {
        // When the pool is full, the spawn is silently dropped.
        if (!free.TryDequeue(out int at, out _))
            return;

        instances[at] = new ParticleInstance
        {
            Position = particle.Position,
            Rotation = particle.Rotation,
            Radius = particle.StartSize,
            NormalizedLifetime = 0,
            Color = particle.Color,
            Sprite = particle.Sprite,
            AlphaBlended = (byte)(particle.AlphaBlended ? 1 : 0),
            HsvColorize = (byte)((particle.Hsv ? 50 : 0) + (particle.Colorize ? 5 : 0)),
            RotationAligned = (byte)(particle.RotationAligned ? 1 : 0),
            Velocity = particle.Velocity,
        };
        logic[at] = new ParticlePool.Logic
        {
            RotationSpeed = particle.RotationVelocity,
            Gravity = particle.Gravity,
            Drag = particle.Drag,
            TTL = particle.TTL,
            InvMaxTTL = 1 / particle.TTL,
            StartSize = particle.StartSize,
            EndSize = particle.EndSize,
        };
        // Only grows here. Update alone shrinks it.
        LastActive = Math.Max(LastActive, at);
    }

    private struct Logic
    {
        public float RotationSpeed;
        public float Gravity;
        public float Drag;
        public float TTL;
        public float InvMaxTTL;
        public float StartSize;
        public float EndSize;
    }

    public void Update(float dt)
    {
        for (int i = 0; i <= LastActive; i++)
        {
            ref ParticleInstance instance = ref instances[i];
            ref Logic log = ref logic[i];
            // Free slots below LastActive get radius zero so they draw nothing.
            if (log.TTL < 0)
            {
                instance.Radius = 0;
                continue;
            }

            log.TTL -= dt;
            // For example, with a starting TTL of 2 and 0.5 s elapsed, TTL is 1.5, life is 0.75
            // and NormalizedLifetime is 0.25.
            float life = log.TTL * log.InvMaxTTL;
            instance.NormalizedLifetime = 1 - life;
            instance.Velocity.Y += log.Gravity * dt;
            // Drag is treated as the velocity kept per second, so the result does not depend on
            // frame rate. Drag 0.5 halves speed each second.
            instance.Velocity *= MathF.Pow(log.Drag, dt);
            instance.Position += instance.Velocity * dt;
            instance.Rotation += log.RotationSpeed * dt;
            // Interpolates size from start to end. With life 0.75 the radius is 0.75·StartSize +
            // 0.25·EndSize.
            instance.Radius = log.StartSize * life + log.EndSize * (1 - life);
            // The slot is enqueued only on the frame its TTL crosses zero. Later frames take the
            // TTL < 0 branch above.
            if (log.TTL < 0)
                free.Enqueue(i, i);
        }

        // Only trailing dead slots are trimmed. Gaps lower down stay within the loop.
        while (LastActive >= 0 && logic[LastActive].TTL < 0)
            LastActive--;
    }
}
