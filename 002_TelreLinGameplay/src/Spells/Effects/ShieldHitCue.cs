using System.Numerics;
using TelreLin.Gameplay.Animation;

namespace TelreLin.Gameplay.Spells.Effects;

/// Something struck a shield: where it was struck, and how hard.
public sealed record ShieldHitCue(SpellShield Shield, Vector3 At, float Amount) : AnimationCue;
