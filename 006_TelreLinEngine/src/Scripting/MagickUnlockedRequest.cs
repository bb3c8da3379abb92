using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// A magick being unlocked, delivered to the host of it, which is among other things what writes the save.
/// </summary>
/// <remarks>
/// Collecting one of these applies the unlock under the host, through the session's own rule: the script under
/// reconciliation runs everywhere, but which magicks are unlocked is state the host owns, and the next save
/// file the profile writes is what would be the copy that survives the host dropping.
/// </remarks>
public sealed record MagickUnlockedRequest(MagickType Magick) : ScriptRequest;
