using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// The cast types a tutorial script may lock or unlock (<c>type="force"</c>...). Each member has
/// the value of the <see cref="CastType"/> of the same name, so a script's type converts to the
/// game's by a plain cast.
/// </summary>
public enum ScriptCastType
{
    /// <summary><see cref="CastType.None"/>.</summary>
    None = CastType.None,

    /// <summary><see cref="CastType.Force"/>: a spell cast ahead.</summary>
    Force = CastType.Force,

    /// <summary><see cref="CastType.Area"/>: a spell cast all around.</summary>
    Area = CastType.Area,

    /// <summary><see cref="CastType.Self"/>: a spell cast on oneself.</summary>
    Self = CastType.Self,

    /// <summary><see cref="CastType.Weapon"/>: a spell put on the weapon.</summary>
    Weapon = CastType.Weapon,

    /// <summary><see cref="CastType.Magick"/>: a magick.</summary>
    Magick = CastType.Magick,
}
