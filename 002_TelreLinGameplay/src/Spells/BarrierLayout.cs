namespace TelreLin.Gameplay.Spells;

/// <summary>The geometry of <see cref="Instances.Barrier"/>.</summary>
public enum BarrierLayout
{
    /// <summary><see cref="Barrier"/> for <see cref="LightningBarrier"/> based on <see cref="Magicks.MagickType.SummonCross"/>.</summary>
    Arc,

    /// <summary><see cref="Barrier"/> for <see cref="IceBarrier"/> based on <see cref="Magicks.MagickType.Conflagration"/>.</summary>
    Ring,

    /// <summary><see cref="Barrier"/> for <see cref="SteamBarrier"/> based on <see cref="Magicks.MagickType.Amalgameddon"/>.</summary>
    Line
}
