/*
 * Plays one visual effect. It keeps a runtime per emitter and advances a timeline each Update
 * according to the effect type. Each emitter receives a step holding both the current and the
 * previous transform. Update does nothing until Start activates the instance. Move sets the new
 * transform, and the previous one is replaced only at the end of Update.
 */
using Microsoft.Xna.Framework;
using TelreLin.Content.Particles;

namespace TelreLin.Engine.Particles;

public sealed class VisualEffectInstance
{
    public VisualEffectInstance(VisualEffectContent effect, int seed)
    {
        ArgumentNullException.ThrowIfNull(effect);
        this.effect = effect;
        // Seeds are spaced 4099 apart per emitter, and the ushort cast wraps large sums.
        emitters = effect.Emitters.Select((e, i) => new EmitterRuntime(e, (ushort)(seed + i * 4099))).ToArray();
    }

    public bool IsActive { get; private set; }
    public float TimelinePosition { get; private set; }

    private readonly VisualEffectContent effect;
    private readonly EmitterRuntime[] emitters;
    private float total;
    private Matrix transform = Matrix.Identity;
    private Matrix lastTransform = Matrix.Identity;

    public void Start(Matrix at)
    {
        IsActive = true;
        transform = at;
        lastTransform = at;
        TimelinePosition = 0;
        total = 0;
    }

    public void Stop() => IsActive = false;

    public void Move(Matrix to) => transform = to;

    public void Update(float dt, ParticlePool pool)
    {
        ArgumentNullException.ThrowIfNull(pool);

        // A zero or negative dt leaves every field untouched, lastTransform included.
        if (dt < float.Epsilon)
            return;
        if (IsActive)
        {
            float old = TimelinePosition;
            float lastTotal = total;
            total += dt;

            TimelinePosition += dt;
            switch (effect.Type)
            {
                // For example, with duration 2, a position of 1.9 plus 0.3 wraps to 0.2.
                case VisualEffectType.Loop: TimelinePosition %= effect.Duration; break;
                // Holds at Duration and never stops by itself.
                case VisualEffectType.ContinuousSpawner: TimelinePosition = Math.Min(TimelinePosition, effect.Duration); break;
                default:
                    // Stop only clears the flag, so emitters still get this final step.
                    if (TimelinePosition > effect.Duration)
                        Stop();
                    break;
            }

            EmitterStep step = new EmitterStep(dt, lastTotal, total, TimelinePosition, old, transform, lastTransform);
            foreach (EmitterRuntime emitter in emitters)
                emitter.Update(step, pool);
        }

        // Also runs while inactive, so lastTransform keeps following Move after Stop.
        lastTransform = transform;
    }


}
