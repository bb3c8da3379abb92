using System.Numerics;
using System.Runtime.CompilerServices;

namespace TelreLin.Gameplay.Buffs;

/// <summary>
///     Something an entity wears for a while: its effect, its time to live and its look. Two buffs are
///     equal only when they are the same instance.
/// </summary>
public abstract record Buff
{
    /// <summary>
    /// Stores values without checking them; callers run Validate before use.
    /// </summary>
    protected Buff(float Ttl, BuffVisual Visual = BuffVisual.None, Vector3 Color = default, string Effect = "")
    {
        this.Ttl = Ttl;
        this.Visual = Visual;
        this.Color = Color;
        this.Effect = Effect;
    }

    /// <summary>How long the buff lasts, in seconds.</summary>
    public float Ttl { get; init; }

    /// <summary>How the wearer is drawn while this is on them; <see cref="BuffVisual.None" /> for no mark.</summary>
    public BuffVisual Visual { get; init; }

    /// <summary>The mark's tint.</summary>
    public Vector3 Color { get; init; }

    /// <summary>The effect laid over the wearer; empty for none.</summary>
    public string Effect { get; init; }

    /// <summary>Checks the buff holds usable values.</summary>
    public virtual void Validate()
    {
        // Only NaN and the infinities are refused; a zero or negative Ttl passes.
        Check(Ttl, nameof(Ttl));
        // Effect may be empty but not null. The non-nullable type does not stop an init or
        // with-expression from setting null.
        ArgumentNullException.ThrowIfNull(Effect);

        // A cast such as (BuffVisual)99 compiles, so values outside the enum are caught here.
        if (!Enum.IsDefined(Visual))
        {
            throw new ArgumentOutOfRangeException(nameof(Visual), Visual, "unknown look");
        }
    }

    /// <summary>Refuses any value arithmetic would poison.</summary>
    protected static void Check(float value, string name)
    {
        // float.IsFinite is false for NaN and both infinities. Either would spread through every
        // sum or product it joins.
        if (!float.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(name, value, "must be finite");
        }
    }

    /// <summary>Refuses a damage scaling that would produce invalid numbers.</summary>
    protected static void Check(Combat.DamageEntry damage, string name)
    {
        Check(damage.Amount, name);
        Check(damage.Magnitude, name);
    }

    /// <summary>Buffs compare by identity, not by value.</summary>
    public virtual bool Equals(Buff? other)
    {
        // Identity equality: two buffs built from the same values stay distinct, including as set
        // or dictionary keys.
        return ReferenceEquals(this, other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Must agree with Equals, so the identity hash is used and the fields are ignored.
        return RuntimeHelpers.GetHashCode(this);
    }

    /// <summary>Splits the buff into its parts.</summary>
    public void Deconstruct(out float Ttl, out BuffVisual Visual, out Vector3 Color, out string Effect)
    {
        (Ttl, Visual, Color, Effect) = (this.Ttl, this.Visual, this.Color, this.Effect);
    }
}
