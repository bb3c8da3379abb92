/*
 * Checks that an effect exposes each named parameter and throws InvalidDataException listing every
 * missing name at once, so one failure reports all gaps.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TelreLin.Engine.Rendering;

/// <summary>Validation of the parameters an effect exposes.</summary>
internal static class EffectChecks
{

    public static void Require(GameEffect effect, params IEnumerable<string> names)
    {
        FnaEffectParameters parameters = new FnaEffectParameters(effect.Effect);
        string[] missing = names.Where(name => !parameters.Contains(name)).ToArray();
        // With no names given, nothing is missing and nothing is thrown.
        if (missing.Length > 0)
        {
            throw new InvalidDataException("an effect has no parameter " + string.Join(", ", missing));
        }
    }
}
