using System;
using System.Numerics;

namespace TelreLin.Game.Menu
{
    /// <summary>
    /// The candle that lights the menu: one warm point light whose strength wanders. Each frame the intensity
    /// and the swing of its wobble ease towards the targets the menu aims them at, and the wobble takes a
    /// random step.
    /// </summary>
    public sealed class Candle
    {
        /// <summary>The colours the candle lights with: the ambient, the diffuse, and the highlight.</summary>
        public static readonly Vector3 Ambient = new(0.3f, 0.2f, 0.2f);

        public static readonly Vector3 Diffuse = new(0.7f, 0.75f, 0.75f);

        public static readonly Vector3 Specular = new(1.3f, 1.0f, 1.0f);

        private readonly Func<float> random;

        // The current settings of the wander and the targets each eases towards.
        private float speed;
        private float amount;
        private float intensity;
        private float wobble;
        private float targetSpeed;
        private float targetAmount;
        private float targetIntensity;

        public Candle(Func<float> random)
        {
            // A null source of randomness throws.
            this.random = random ?? throw new ArgumentNullException(nameof(random));

            // The candle starts fast and wide, then eases towards a speed of 6 and an amount of
            // 0.2 until Aim changes them.
            speed = 24.0f;
            amount = 1.0f;
            targetSpeed = 6.0f;
            targetAmount = 0.2f;
        }

        /// <summary>
        /// NextDouble's range of 0 to 1 is mapped onto -1 to 1.
        /// </summary>
        public Candle(Random random)
            : this(() => (float)(random.NextDouble() * 2.0 - 1.0))
        {
        }

        /// <summary>The candle's strength now: <c>(intensity + wobble × amount) × 100</c>.</summary>
        public float Strength => (intensity + wobble * amount) * 100.0f;

        /// <summary>
        /// Moves the wander on by <paramref name="dt"/> seconds: the speed and amount ease towards their targets,
        /// the intensity eases towards its target at the current speed, and the wobble takes a random step
        /// within -1 to 1.
        /// </summary>
        public void Step(float dt)
        {
            // A dt that is zero, negative, NaN or infinite is skipped. The negated test catches
            // NaN.
            if (!(dt > 0.0f) || !float.IsFinite(dt))
            {
                return;
            }

            // These ease at a rate of 5 per second. A dt of 0.1 closes half the gap. Above 0.2, dt
            // × 5 passes 1 and the value overshoots its target.
            speed += (targetSpeed - speed) * dt * 5.0f;
            amount += (targetAmount - amount) * dt * 5.0f;

            // At a speed of 24 and dt of 1/60, each frame closes 40 per cent of the gap.
            intensity += (targetIntensity - intensity) * dt * speed;

            // The step grows with speed. The clamp keeps the wobble's share of Strength within
            // ±amount × 100.
            wobble = float.Clamp(wobble + random() * dt * speed, -1.0f, 1.0f);
        }

        /// <summary>
        /// What the menu aims the candle at: where its intensity is held, how far its wobble swings, and how
        /// fast it wanders.
        /// </summary>
        public void Aim(float intensity, float amount, float speed)
        {
            targetIntensity = intensity;
            targetAmount = amount;
            targetSpeed = speed;
        }
    }
}
