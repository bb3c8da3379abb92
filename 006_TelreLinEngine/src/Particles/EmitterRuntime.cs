using Microsoft.Xna.Framework;
using TelreLin.Content.Particles;

namespace TelreLin.Engine.Particles;

/// <summary>
/// Instances one <see cref="EmitterContent"/>: when, where and spin of each
/// particle. <see cref="ParticlePool"/> integrates and draws; the sprite a
/// spawn uses lives in the content (<see cref="EmitterContent.Particle"/>).
/// </summary>
public sealed class EmitterRuntime
{
    private readonly EmitterContent emitter;

    /// <summary>
    /// Every draw advances this state by ref. A particle's look depends on the seed and on the
    /// order of the draws below, so reordering them changes what a seed produces.
    /// </summary>
    private ushort random;

    /// <summary>
    /// Creates an emitter. <paramref name="randomOffset"/> seeds the
    /// random stream.
    /// </summary>
    public EmitterRuntime(EmitterContent emitter, ushort randomOffset)
    {
        this.emitter = emitter;
        random = randomOffset;
    }

    /// <summary>
    /// Steps the emitter: continuous emitters spawn their share of this
    /// step's count from the previous transform to the current one, so a
    /// moving emitter leaves a trail; pulse emitters wait until their pulse
    /// moment is crossed and then burst once.
    /// </summary>
    public void Update(in EmitterStep step, ParticlePool pool)
    {
        // Any kind other than Pulse is emitted continuously.
        if (emitter.Kind == EmitterKind.Pulse)
            Pulse(step, pool);
        else
            Continuous(step, pool);
    }

    /// <summary>
    /// Curves are read at the given timeline position; bursts always read them at 0.
    /// </summary>
    private float At(EmitterParameter parameter, float time) => emitter.Evaluate(parameter, time);

    /// <summary>
    /// HasFlag is true only when every bit of the flag is set.
    /// </summary>
    private bool Has(EmitterFlags flag) => emitter.Flags.HasFlag(flag);

    // Rotates about Y, then translates.
    private Matrix Place(float time) => Matrix.CreateRotationY(At(EmitterParameter.EmitterRotY, time))
        * Matrix.CreateTranslation(At(EmitterParameter.EmitterPositionX, time), At(EmitterParameter.EmitterPositionY, time), At(EmitterParameter.EmitterPositionZ, time));

    /// <summary>
    /// The offset is the per-axis extent that Jitter scales by a random draw; a zero axis gives no
    /// spread along it.
    /// </summary>
    private Vector3 Offset(float time) => new(At(EmitterParameter.EmitterOffsetX, time), At(EmitterParameter.EmitterOffsetY, time), At(EmitterParameter.EmitterOffsetZ, time));

    private void Continuous(in EmitterStep step, ParticlePool pool)
    {
        float time = step.Timeline;

        // The rate averaged over the step; truncating the running totals
        // carries the fractions over to later steps
        float count = (At(EmitterParameter.ParticlePerSecond, time) + At(EmitterParameter.ParticlePerSecond, time + step.Dt)) * 0.5f;
        // At 10 per second, totals of 1.25 then 1.38 give 13 − 12 = 1 particle. A step that
        // crosses no whole number spawns nothing.
        int spawn = (int)(step.Total * count) - (int)(step.PreviousTotal * count);
        if (spawn <= 0)
            return;

        // The emitter's placement and offset at the start and end of the step
        Matrix previous = Place(step.PreviousTimeline) * step.PreviousTransform;
        // The emitter-local placement is applied first, then the effect's transform.
        Matrix current = Place(time) * step.Transform;
        Vector3 previousOffset = Offset(step.PreviousTimeline);
        Vector3 currentOffset = Offset(time);

        // Per-step constants, read once outside the loop
        bool rotationAligned = Has(EmitterFlags.EmitterRotationAligned);
        bool conical = Has(EmitterFlags.EmitterConicalDistribution);
        bool hsv = Has(EmitterFlags.EmitterHSV);
        // HSV emitters draw each channel per particle; the others start
        // from the starting colour
        Vector4 color = hsv ? Vector4.Zero : new(
            At(EmitterParameter.StartingColorRed, time),
            At(EmitterParameter.StartingColorGreen, time),
            At(EmitterParameter.StartingColorBlue, time),
            0);
        // Particles inherit the effect's own motion when the emitter asks for it
        Vector3 effectVelocity = Has(EmitterFlags.EmitterProjectEntryVelocity)
            ? step.EffectVelocity
            : Vector3.Zero;

        // t runs over (0, 1]. With 4 particles it is 0.25, 0.5, 0.75 and 1, so the last lands on
        // this step's placement and none lands on the previous one, which the step before already
        // covered.
        for (int i = 1; i <= spawn; i++)
        {
            // Interpolate position and scale evenly between the two
            float t = (float)i / spawn;
            // Lerp works element by element on the two placement matrices.
            Matrix matrix = Matrix.Lerp(previous, current, t);

            // The direction the particle leaves in
            Vector3 start = conical
                ? ParticleRandom.Cone(ref random, matrix, At(EmitterParameter.Theta, time), At(EmitterParameter.ThetaRange, time))
                : ParticleRandom.Arc(ref random, matrix, At(EmitterParameter.HorizontalAngle, time), At(EmitterParameter.VerticalAngle, time), At(EmitterParameter.HorizontalRange, time), At(EmitterParameter.VerticalRange, time), At(EmitterParameter.AxisRatio, time));

            // The spawn point: the offset jittered per axis, then placed
            Vector3 jitteredSpawn = Vector3.Transform(Jitter(Vector3.Lerp(previousOffset, currentOffset, t)), matrix);

            float startSize = ParticleRandom.Range(ref random, At(EmitterParameter.MinStartingSize, time), At(EmitterParameter.MaxStartingSize, time), At(EmitterParameter.StartingSize, time));
            float endSize = ParticleRandom.Range(ref random, At(EmitterParameter.MinEndingSize, time), At(EmitterParameter.MaxEndingSize, time), At(EmitterParameter.EndingSize, time));
            float ttl = ParticleRandom.Range(ref random, At(EmitterParameter.MinLifetime, time), At(EmitterParameter.MaxLifetime, time), At(EmitterParameter.Lifetime, time));
            float particleVelocity = ParticleRandom.Range(ref random, At(EmitterParameter.MinParticleVelocity, time), At(EmitterParameter.MaxParticleVelocity, time), At(EmitterParameter.ParticleVelocity, time));

            // Starting rotation and spin; aligned particles get neither
            (float rotation, float rotationVelocity) = rotationAligned ? (0f, 0f) : Spin(At(EmitterParameter.MinSpinStart, time), At(EmitterParameter.MaxSpinStart, time), At(EmitterParameter.MinSpinVelocity, time), At(EmitterParameter.MaxSpinVelocity, time), (int)At(EmitterParameter.PercentageCounterClockwise, time));

            Vector4 finalColor = hsv
                ? new Vector4(
                    ParticleRandom.Range(ref random, At(EmitterParameter.HoutMinStartColorH, time), At(EmitterParameter.HoutMaxStartColorH, time), At(EmitterParameter.HoutStartColorH, time)),
                    ParticleRandom.Range(ref random, At(EmitterParameter.HoutMinStartColorS, time), At(EmitterParameter.HoutMaxStartColorS, time), At(EmitterParameter.HoutStartColorS, time)),
                    ParticleRandom.Range(ref random, At(EmitterParameter.HoutMinStartColorV, time), At(EmitterParameter.HoutMaxStartColorV, time), At(EmitterParameter.HoutStartColorV, time)),
                    ParticleRandom.Range(ref random, At(EmitterParameter.HoutMinAlpha, time), At(EmitterParameter.HoutMaxAlpha, time), At(EmitterParameter.HoutAlpha, time)))
                : new Vector4(color.X, color.Y, color.Z,
                    ParticleRandom.Range(ref random, At(EmitterParameter.MinAlpha, time), At(EmitterParameter.MaxAlpha, time), At(EmitterParameter.Alpha, time)));

            pool.Spawn(new()
            {
                Position = jitteredSpawn,
                Velocity = start * particleVelocity + effectVelocity,
                Gravity = At(EmitterParameter.Gravity, time),
                Drag = At(EmitterParameter.Drag, time),
                TTL = ttl,
                StartSize = startSize,
                EndSize = endSize,
                Rotation = rotation,
                RotationVelocity = rotationVelocity,
                Color = finalColor,
                Sprite = emitter.Particle,
                AlphaBlended = Has(EmitterFlags.EmitterAlphaBlended),
                Hsv = Has(EmitterFlags.EmitterHSV),
                Colorize = Has(EmitterFlags.EmitterColorize),
                RotationAligned = rotationAligned
            });
        }
    }

    // Bursts the whole particle count once, when the timeline crosses the
    // pulse time or wraps around past it
    private void Pulse(in EmitterStep step, ParticlePool pool)
    {
        // The pulse moment is read at time 0 like every burst parameter, so it cannot vary along
        // the timeline.
        float fireAt = At(EmitterParameter.PulseTime, 0f);
        // Fires on the first step that ends strictly past fireAt. With fireAt 0.5, a step from 0.4
        // to 0.6 fires. A step from 0.4 to 0.5 waits, and the next one from 0.5 to 0.6 fires.
        // After a wrap, 0.9 to 0.6 fires but 0.9 to 0.2 does not, since the timeline must still
        // end past fireAt.
        bool crossed = step.Timeline > fireAt && (step.PreviousTimeline <= fireAt || step.PreviousTimeline > step.Timeline);
        if (!crossed)
            return;

        // A burst uses only the current transform, so unlike the stream it leaves no trail across
        // the step.
        Matrix place = Place(0f) * step.Transform;
        Vector3 offset = Offset(0f);

        // Whole-burst constants; a burst samples its parameters at time 0
        bool conical = Has(EmitterFlags.EmitterConicalDistribution);
        bool hsv = Has(EmitterFlags.EmitterHSV);
        Vector3 effectVelocity = Has(EmitterFlags.EmitterProjectEntryVelocity)
            ? step.EffectVelocity
            : Vector3.Zero;

        // One spawn per counted particle; a count of 0 spawns nothing.
        for (int i = 0; i < emitter.NrOfParticles; i++)
        {
            // Per-axis position jitter of the offset, then the emitter's
            // transform
            Vector3 spawn = Vector3.Transform(Jitter(offset), place);

            float startSize = ParticleRandom.Range(ref random, At(EmitterParameter.MinStartingSize, 0f), At(EmitterParameter.MaxStartingSize, 0f), At(EmitterParameter.StartingSize, 0f));
            float endSize = ParticleRandom.Range(ref random, At(EmitterParameter.MinEndingSize, 0f), At(EmitterParameter.MaxEndingSize, 0f), At(EmitterParameter.EndingSize, 0f));

            // Spread direction and speed
            Vector3 spread = conical
                ? ParticleRandom.Cone(ref random, place, At(EmitterParameter.Theta, 0f), At(EmitterParameter.ThetaRange, 0f))
                : ParticleRandom.Arc(ref random, place, At(EmitterParameter.HorizontalAngle, 0f), At(EmitterParameter.VerticalAngle, 0f), At(EmitterParameter.HorizontalRange, 0f), At(EmitterParameter.VerticalRange, 0f), At(EmitterParameter.AxisRatio, 0f));
            float particleVelocity = ParticleRandom.Range(ref random, At(EmitterParameter.MinParticleVelocity, 0f), At(EmitterParameter.MaxParticleVelocity, 0f), At(EmitterParameter.ParticleVelocity, 0f));
            float ttl = ParticleRandom.Range(ref random, At(EmitterParameter.MinLifetime, 0f), At(EmitterParameter.MaxLifetime, 0f), At(EmitterParameter.Lifetime, 0f));

            // Starting rotation and spin; aligned particles get neither
            bool rotationAligned = Has(EmitterFlags.EmitterRotationAligned);
            (float rotation, float rotationVelocity) = rotationAligned ? (0f, 0f) : Spin(At(EmitterParameter.MinSpinStart, 0f), At(EmitterParameter.MaxSpinStart, 0f), At(EmitterParameter.MinSpinVelocity, 0f), At(EmitterParameter.MaxSpinVelocity, 0f), (int)At(EmitterParameter.PercentageCounterClockwise, 0f));

            // HSV emitters draw each channel from its range; the others use
            // the starting colour
            Vector4 dyes = hsv
                ? new Vector4(
                    ParticleRandom.Range(ref random, At(EmitterParameter.HoutMinStartColorH, 0f), At(EmitterParameter.HoutMaxStartColorH, 0f), At(EmitterParameter.HoutStartColorH, 0f)),
                    ParticleRandom.Range(ref random, At(EmitterParameter.HoutMinStartColorS, 0f), At(EmitterParameter.HoutMaxStartColorS, 0f), At(EmitterParameter.HoutStartColorS, 0f)),
                    ParticleRandom.Range(ref random, At(EmitterParameter.HoutMinStartColorV, 0f), At(EmitterParameter.HoutMaxStartColorV, 0f), At(EmitterParameter.HoutStartColorV, 0f)),
                    ParticleRandom.Range(ref random, At(EmitterParameter.HoutMinAlpha, 0f), At(EmitterParameter.HoutMaxAlpha, 0f), At(EmitterParameter.HoutAlpha, 0f)))
                : new Vector4(
                    At(EmitterParameter.StartingColorRed, 0f),
                    At(EmitterParameter.StartingColorGreen, 0f),
                    At(EmitterParameter.StartingColorBlue, 0f),
                    ParticleRandom.Range(ref random, At(EmitterParameter.MinAlpha, 0f), At(EmitterParameter.MaxAlpha, 0f), At(EmitterParameter.Alpha, 0f)));

            pool.Spawn(new()
            {
                Position = spawn,
                Velocity = spread * particleVelocity + effectVelocity,
                Gravity = At(EmitterParameter.Gravity, 0f),
                Drag = At(EmitterParameter.Drag, 0f),
                TTL = ttl,
                StartSize = startSize,
                EndSize = endSize,
                Rotation = rotation,
                RotationVelocity = rotationVelocity,
                Color = dyes,
                Sprite = emitter.Particle,
                AlphaBlended = Has(EmitterFlags.EmitterAlphaBlended),
                Hsv = Has(EmitterFlags.EmitterHSV),
                Colorize = Has(EmitterFlags.EmitterColorize),
                RotationAligned = rotationAligned
            });
        }
    }

    // Uniform per-axis offsets within plus or minus the given offset
    private Vector3 Jitter(Vector3 offset) => new(
        (ParticleRandom.Next(ref random) * 2f - 1f) * offset.X,
        (ParticleRandom.Next(ref random) * 2f - 1f) * offset.Y,
        (ParticleRandom.Next(ref random) * 2f - 1f) * offset.Z);

    // From a starting spin range and a velocity range, with the spin's sign
    // drawn from the percentage of counter-clockwise particles
    private (float Rotation, float RotationVelocity) Spin(float min, float max, float speedMin, float speedMax, int percentCounterClockwise)
    {
        // The sign is drawn after both magnitudes. The percentage arrives already truncated to a
        // whole number by the callers.
        float rotation = ParticleRandom.Range(ref random, min, max);
        float rotationSpeed = ParticleRandom.Range(ref random, speedMin, speedMax);

        return (rotation, rotationSpeed * ParticleRandom.Sign(ref random, percentCounterClockwise));
    }
}
