using System.Numerics;

using TelreLin.Gameplay.Animation;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
/// An animation cue carrying a beam and the points it runs from and to.
/// </summary>
public sealed record BeamCue(Beam Beam, Vector3 From, Vector3 To) : AnimationCue;
