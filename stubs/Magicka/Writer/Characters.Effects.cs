namespace TelreLin.StandIn;

internal static partial class Characters
{
    /// <summary>The visual effects the wizard's spells start by name as they are cast and as they land.</summary>
    private static readonly string[] SpellEffects = [];

    /// <summary>
    /// Writes each spell effect under <c>Effects/Spells</c> as a short burst of a few particles and a light
    /// of its own: only the file's name ties it to the spell, so every one has the same plain shape.
    /// </summary>
    private static void WriteSpellEffects(Install install)
    {
        foreach (string name in SpellEffects)
            install.Write($"Effects/Spells/{name}.xml", """
                <Effect type="Single" duration="0.5" keyFramesPerSecond="10" version="2">
                  <PulseEmitter><Particle value="0"/><NrOfParticles value="4"/><TriggerTime value="0"/></PulseEmitter>
                  <Light><DiffuseR Value="1"/><DiffuseG Value="0.8"/><DiffuseB Value="0.6"/><Radius Value="3"/></Light>
                </Effect>
                """);
    }
}
