namespace TelreLin.Gameplay.Buffs;

/// <summary>An aura applied to the world, with the timer that is running it.</summary>
public sealed class ActiveAura
{
    public ActiveAura(Aura aura)
    {
        ArgumentNullException.ThrowIfNull(aura);
        // Validation runs before anything is stored, so an aura that fails never yields an
        // ActiveAura.
        aura.Validate();
        Aura = aura;
        // The countdown copies the full Ttl. Aura.Ttl itself is init-only and stays unchanged,
        // while Pulse starts at zero.
        Ttl = aura.Ttl;
    }

    /// <summary>What the aura does to whoever is near it.</summary>
    public Aura Aura { get; }

    /// <summary>Seconds left, starting from the aura's <see cref="Buff.Ttl" />.</summary>
    public float Ttl { get; internal set; }

    /// <summary>Whether the aura was cast by its caster on itself.</summary>
    public bool SelfCasted { get; init; }

    /// <summary>The aura's pulse timer.</summary>
    internal float Pulse { get; set; }
}
