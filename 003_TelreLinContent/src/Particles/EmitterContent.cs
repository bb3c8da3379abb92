using System.Collections.Generic;

namespace TelreLin.Content.Particles;

/// <summary>
/// One emitter: the parameters it reads from, and the way it reads them.
/// Immutable and shareable between effect instances.
/// </summary>
public sealed record EmitterContent(
    EmitterKind Kind,
    EmitterFlags Flags,
    byte Particle,
    int NrOfParticles,
    IReadOnlyDictionary<EmitterParameter, ParameterCurve> Parameters)
{
    /// <summary>
    /// The constructor value and any value given by an initializer or a with expression both go
    /// through ReadOnly.Dictionary.
    /// </summary>
    private readonly IReadOnlyDictionary<EmitterParameter, ParameterCurve> parameters =
        ReadOnly.Dictionary(Parameters);

    public IReadOnlyDictionary<EmitterParameter, ParameterCurve> Parameters
    {
        get => parameters;
        init => parameters = ReadOnly.Dictionary(value);
    }

    /// <summary>
    /// The value of <paramref name="parameter"/> at <paramref name="time"/>
    /// (seconds since the effect started).
    /// </summary>
    /// <remarks>
    /// Parameters missing from a file evaluate to 1 for a continuous emitter
    /// and to 0 for a pulse emitter.
    /// </remarks>
    public float Evaluate(EmitterParameter parameter, float time)
    {
        // The pulse default of 0 matches the reader leaving unset pulse angles out.
        if (!Parameters.TryGetValue(parameter, out ParameterCurve? curve))
            return Kind == EmitterKind.Pulse ? 0 : 1;
        return curve.Evaluate(time);
    }
}
