namespace TelreLin.Gameplay.Spells
{
    using TelreLin.Gameplay.Characters;
    using TelreLin.Gameplay.Combat;

    /// <summary>
    /// The rules by which a cast goes off, kept with the rest of the timing of a character.
    /// </summary>
    public static class CastRules
    {
        /// <summary>
        /// The interval in seconds at which a continuous stream deals its damage.
        /// </summary>
        public const float TickInterval = 0.25f;

        /// <summary>
        /// The magnitude of one stream's tick: a quarter of one cast.
        /// </summary>
        public const float TickMagnitude = 0.25f;

        /// <summary>
        /// The share of a cast's swing on one charge: a full turn in 8s.
        /// </summary>
        public const float ChargeTurnSpeed = 0.125f;

        /// <summary>
        /// The charge a projectile cast by anything but the player is made with.
        /// </summary>
        public const float NonPlayerProjectileCharge = 0.5f;

        /// <summary>
        /// How many spells a pool holds, one per in-flight shot.
        /// </summary>
        public const int PoolSize = 16;

        /// <summary>
        /// Gets whether a spell's casting hand is held with it.
        /// </summary>
        /// <remarks>A force shot is charged and a push is held with
        /// either button.</remarks>
        /// <param name="type">The spell type.</param>
        /// <param name="cast">The button it was cast from.</param>
        /// <returns>Whether this spell keeps its hand raised while it is cast.</returns>
        public static bool Charges(SpellType type, CastType cast) =>
            (type == SpellType.Projectile && cast == CastType.Force) ||
            (type == SpellType.Push && cast is CastType.Force or CastType.Area);

        /// <summary>
        /// Measures a charge from the time it has been held against the cast's clip.
        /// </summary>
        /// <remarks>The clip's real play time, clamped to one.</remarks>
        /// <param name="elapsed">Seconds since the cast began.</param>
        /// <param name="clipDuration">The cast animation's length in seconds, 0 for no clip.</param>
        /// <returns>The charge, from 0 to 1.</returns>
        public static float Charge(float elapsed, float clipDuration) =>
            !(clipDuration <= 0.0f) ? Math.Clamp(elapsed / clipDuration, 0.0f, 1.0f) : 1.0f;

        /// <summary>
        /// The seconds a spell effect lingers for its button: from half a second to a second and a
        /// half for a force, area or weapon cast, a fifth of a second for a self cast.
        /// </summary>
        /// <param name="cast">The button the spell was cast from.</param>
        /// <returns>The minimum and maximum seconds the effect lives.</returns>
        public static (float Minimum, float Maximum) EffectLifetime(CastType cast)
        {
            // Only self casts differ, with minimum and maximum both a fifth of a second. Any
            // button not listed throws rather than getting a default lifetime.
            return cast switch
            {
                CastType.Force or CastType.Area or CastType.Weapon => (0.5f, 1.5f),
                CastType.Self => (0.2f, 0.2f),
                _ => throw new ArgumentOutOfRangeException(nameof(cast), cast, "no spell effect for this cast"),
            };
        }

        /// <summary>
        /// Gets whether a spell effect outlives the cast that made it: a stream or a held block
        /// does, a bolt's effect ends when the bolt is thrown.
        /// </summary>
        /// <param name="type">The spell type.</param>
        /// <returns>Whether the effect waits for its button.</returns>
        public static bool IsContinuous(SpellType type) => type != SpellType.Projectile;

        /// <summary>
        /// Gets whether a spell effect is over: it has been there long enough and its button let
        /// go of, or its caster is dead or no longer casting.
        /// </summary>
        /// <param name="alive">Seconds the effect has existed for.</param>
        /// <param name="minimum">Its minimum lifetime.</param>
        /// <param name="held">Whether the button is still down.</param>
        /// <param name="casterAlive">Whether the caster still breathes.</param>
        /// <param name="stillCasting">Whether the caster is still in a casting state.</param>
        /// <returns>Whether the effect is over.</returns>
        public static bool Interrupted(float alive, float minimum, bool held, bool casterAlive, bool stillCasting) =>
            (alive >= minimum && !held) || !casterAlive || !stillCasting;

        /// <summary>
        /// How fast a caster turns onto a spell's direction, in radians a second a second.
        /// </summary>
        /// <remarks>Any other type turns at the default.</remarks>
        /// <param name="type">The spell type.</param>
        /// <returns>The turn speed.</returns>
        public static float TurnSpeed(SpellType type) => type switch
        {
            SpellType.Spray => 0.6f,
            SpellType.Shield or SpellType.Lightning => 0.1f,
            SpellType.Beam => 0.0325f,
            SpellType.Push or SpellType.Projectile => 0.0f,
            _ => 0.75f,
        };

        /// <summary>
        /// Gets whether a weapon cast made while a weapon is held imbues it rather than being
        /// cast.
        /// </summary>
        /// <param name="cast">The button the call was made on.</param>
        /// <param name="isAvatar">Whether a weapon is held.</param>
        /// <returns>Whether the queue turns over to the weapon.</returns>
        public static bool ImbuesWeapon(CastType cast, bool isAvatar) =>
            cast == CastType.Weapon & isAvatar;

        /// <summary>
        /// Imbues a weapon from a caster's queue: each of the queue's entries is added to the
        /// weapon's charge, reacting with what is already there, and the caster's own queue is
        /// left empty.
        /// </summary>
        /// <param name="player">The caster's queue.</param>
        /// <param name="weapon">The weapon's own charge.</param>
        /// <returns>The new charges of the caster and of the weapon.</returns>
        public static (ElementQueue Player, ElementQueue Weapon) Imbue(ElementQueue player, ElementQueue weapon)
        {
            // Both are checked before the queue is read, so nothing is changed when this throws.
            ArgumentNullException.ThrowIfNull(player);
            ArgumentNullException.ThrowIfNull(weapon);

            // A magick anywhere in the queue rejects the whole imbue and leaves the weapon as it
            // was. Otherwise entries go in oldest first; one that a full weapon queue cannot take
            // is dropped, yet the caster's queue is still emptied. An empty caster queue returns
            // both unchanged, the caster's as the same instance.
            if (player.Entries.Any(e => e.Magick != MagickType.None))
            {
                throw new ArgumentException("a magick cannot be imbued", nameof(player));
            }

            /*
             * Oldest entry first: each one meets what is already there.
             */
            var imbued = player.Entries.Aggregate(weapon, (queue, entry) => queue.Add(entry.Normalized()).Queue);

            /* And their queue is emptied whether or not anything went in. */
            return (player.Cleared(), imbued);
        }
    }
}
