namespace TelreLin.Engine.Scripting;

/// <summary>
/// The actions a tutorial hint demonstrates beside its text, one flag each. A hint may combine
/// several; <c>Hud.HintClips</c> plays them one after another in ascending bit order, each for its
/// own beat, and loops. The low seventeen bits are all the actions there are.
/// </summary>
[Flags]
public enum HintAnimations
{
    /// <summary>No demonstration: the hint is text alone.</summary>
    None = 0,

    /// <summary>Using what the cursor points at.</summary>
    Interact = 1 << 0,

    /// <summary>Choosing a magick.</summary>
    NavMagick = 1 << 1,

    /// <summary>Conjuring elements in general.</summary>
    Conjure = 1 << 2,

    /// <summary>Casting a spell forward.</summary>
    CastForce = 1 << 3,

    /// <summary>Casting a spell on oneself.</summary>
    CastSelf = 1 << 4,

    /// <summary>Casting a spell around oneself.</summary>
    CastArea = 1 << 5,

    /// <summary>A weapon attack.</summary>
    Attack = 1 << 6,

    /// <summary>Casting the selected magick.</summary>
    CastMagick = 1 << 7,

    /// <summary>Blocking.</summary>
    Block = 1 << 8,

    /// <summary>Conjuring water.</summary>
    ConjureWater = 1 << 9,

    /// <summary>Conjuring life.</summary>
    ConjureLife = 1 << 10,

    /// <summary>Conjuring shield.</summary>
    ConjureShield = 1 << 11,

    /// <summary>Conjuring cold.</summary>
    ConjureCold = 1 << 12,

    /// <summary>Conjuring lightning.</summary>
    ConjureLightning = 1 << 13,

    /// <summary>Conjuring arcane.</summary>
    ConjureArcane = 1 << 14,

    /// <summary>Conjuring earth.</summary>
    ConjureEarth = 1 << 15,

    /// <summary>Conjuring fire.</summary>
    ConjureFire = 1 << 16,
}
