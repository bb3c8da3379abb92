namespace TelreLin.Gameplay.Items;

/// <summary>
/// The definition of a certain kind of automatic gun, which is shared by all instances which the level puts into practice.
/// </summary>
/// <param name="Range">How far the ray of the gun reaches, in m; must be non-negative.</param>
/// <param name="Clip">How many shots the gun has; <c>0</c> for endless.</param>
/// <param name="Rate">
/// The minimum delay between shots; must be positive for any gun with a <paramref name="Clip"/>.
/// </param>
/// <param name="Accuracy">
/// How inaccurate a shot is, measured by the cosine of its angle from the axis of the gun; a value between 0 and 1, <c>1</c> for a perfectly accurate gun.
/// </param>
/// <param name="TracerVelocity">How fast the tracer travels, in m/s; must be non-negative.</param>
/// <param name="Events">The effects, grouped by their trigger.</param>
/// <param name="Sound">The sound of the gun.</param>
/// <param name="Muzzle">The model of the muzzle flash.</param>
/// <param name="Shells">The model of the shell.</param>
/// <param name="TracerSprite">
/// The index of the sprite of the tracer; <c>-1</c> by default.
/// </param>
/// <param name="PlainSprite">
/// The index of the plain sprite; <c>-1</c> by default.
/// </param>
public sealed record GunTemplate(
        float Range,
        int Clip,
        int Rate,
        float Accuracy,
        float TracerVelocity,
        IReadOnlyList<EventGroup> Events,
        string Sound = "",
        string Muzzle = "",
        string Shells = "",
        int TracerSprite = -1,
        int PlainSprite = -1)
{
    /// <summary>
    /// Checks the definition of a gun.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <see cref="Range"/>, <see cref="Accuracy"/> or <see cref="TracerVelocity"/> is not finite, or <see cref="Range"/> or <see cref="TracerVelocity"/> is negative.
    /// <para>-or-</para>
    /// <see cref="Rate"/> is not positive, although <see cref="Clip"/> is in effect.
    /// </exception>
    /// <exception cref="ArgumentNullException"><see cref="Events"/> or one of the groups of events is <see langword="null" />.</exception>
    public void Validate()
    {
        // Finiteness is checked first because NaN fails every comparison below and would otherwise
        // pass them.
        foreach ((float value, string name) in new[] { (this.Range, nameof(this.Range)), (this.Accuracy, nameof(this.Accuracy)), (this.TracerVelocity, nameof(this.TracerVelocity)) })
        {
            if (!float.IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(name, value, "must be finite");
            }
        }

        // Either value being negative is reported under the name of Range.
        if (this.Range < 0f || this.TracerVelocity < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(this.Range), this.Range, "the range and tracer speed must not be negative");
        }

        // A clip of 0 (endless) or less needs no rate.
        if (this.Rate <= 0 && this.Clip > 0)
        {
            throw new ArgumentOutOfRangeException(nameof(this.Rate), this.Rate, "a gun with rounds needs a rate");
        }

        ArgumentNullException.ThrowIfNull(this.Events);

        foreach (EventGroup group in this.Events)
        {
            // A null group is reported under the name of Events.
            ArgumentNullException.ThrowIfNull(group, nameof(this.Events));
            // Each group checks its own contents and may throw as well.
            group.Validate();
        }
    }
}
