// The stand-in Magicka install's writer (see Program.cs): the visual effects the wizard's spells start.
namespace TelreLin.StandIn;

internal static partial class Characters
{
    /// <summary>The elements as the spell effects' names spell them.</summary>
    private static readonly string[] Elements =
        ["earth", "water", "cold", "fire", "lightning", "arcane", "life", "ice", "steam", "poison"];

    /// <summary>
    /// The visual effects the wizard's spells start by name as they are cast, fly and land: sprays, missiles
    /// with their trails and hits, beams and their blasts, lightning, area blasts, and the shields', barriers'
    /// and mines' bursts. Each element's name is made as the spells make it.
    /// </summary>
    private static IEnumerable<string> SpellEffects() =>
    [
        .. new[] { "water", "cold", "fire", "lightning", "steam", "poison" }.Select(e => $"spray_{e}1"),
        .. Elements.Select(e => e == "lightning" ? "projectile_lightning" : $"projectile_{e}4"),
        .. Elements.SelectMany(e => new[] { $"projectilehit_{e}", $"projectilehit_big_{e}", $"projectiletrail_{e}" }),
        "arcane_source", "arcane_hit", "life_source", "life_hit", "lightning_source", "lightning_hit",
        .. Elements.Select(e => $"beam_{e}_explosion"),
        .. Elements.SelectMany(e => new[] { $"area_{e}1_b", $"area_ground_{e}" }),
        "pure_self_shield_hit", "earth_self_shield_hit", "ice_self_shield_hit",
        .. Elements.Select(e => $"barrier_{e}1_b"),
        "barrier_ice_spawn", "barrier_earth_spawn", "barrier_ice_death", "barrier_earth_death",
        "mine_activation", "mine_explosion",
    ];

    /// <summary>
    /// Writes each spell effect under <c>Effects/Spells</c> as a burst of a few particles and a light of its
    /// own; what lasts while its spell does (a spray, a beam's ends, a flying missile, a barrier) loops until
    /// the spell stops it, the rest play once. Only the file's name ties it to the spell.
    /// </summary>
    private static void WriteSpellEffects(Install install)
    {
        foreach (string name in SpellEffects())
        {
            bool lasts = name.StartsWith("spray_") || name.StartsWith("projectile_") || name.StartsWith("projectiletrail_")
                || name.StartsWith("barrier_") && name.EndsWith("1_b") || name is "arcane_source" or "arcane_hit"
                or "life_source" or "life_hit";
            install.Write($"Effects/Spells/{name}.xml", $"""
                <Effect type="{(lasts ? "Loop" : "Single")}" duration="0.5" keyFramesPerSecond="10" version="2">
                  <PulseEmitter><Particle value="0"/><NrOfParticles value="4"/><TriggerTime value="0"/></PulseEmitter>
                  <Light><DiffuseR Value="1"/><DiffuseG Value="0.8"/><DiffuseB Value="0.6"/><Radius Value="3"/></Light>
                </Effect>
                """);
        }
    }
}
