namespace TelreLin.Engine.Scripting;

/// <summary>
/// A downloadable content pack a level may ask about (<c>&lt;hasDLC type="..."/&gt;</c>), by its
/// number in the level files; the installed ones are in <see cref="ScriptGame.InstalledDlc"/>.
/// No file here names a pack, so none is named.
/// </summary>
public enum Dlc
{
}
