namespace TelreLin.Gameplay.Entities;

/// <summary>An enumeration of spawners that are sensitive to the <see cref="Magicks.MagickType.SummonCross"/> spell whereas the <see cref="Dispenser">graveyard spawners</see> are always active.</summary>
public enum Dispensers
{
    /// <summary>
    /// SpiderHole is zero and so is the default dispenser.
    /// </summary>
    SpiderHole,
    GoblinTent,
    SpiderEggs
}
