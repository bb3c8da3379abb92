namespace TelreLin.Content.Particles;

/// <summary>How an emitter spawns: the element name it stands under in an effect file.</summary>
public enum EmitterKind
{
    /// <summary>A <c>ContinuousEmitter</c>: particles flow over time, every parameter a curve.</summary>
    Continuous,
    /// <summary>A <c>PulseEmitter</c>: a burst of particles at once, every parameter a constant.</summary>
    Pulse,
}
