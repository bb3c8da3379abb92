namespace TelreLin.Engine.Scripting;

/// <summary>
/// A message a level script sends to the bosses of its fight (<c>&lt;bossMessage message="..."/&gt;</c>),
/// by its number in the level files. None of the bosses here (<see cref="PropBoss"/>,
/// <see cref="CharacterBoss"/>, <see cref="TemplateBoss"/>) reacts to one, so no message is named.
/// </summary>
public enum BossMessages
{
}
