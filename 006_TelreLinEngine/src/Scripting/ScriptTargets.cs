/*
 * Resolves characters for script actions. They can be found by area filter, by a
 * "player1"–"player4" slot name, by a hashed unique id, or as the avatars of all current players.
 * Names are hashed with LegacyStringHash.Lower. Every result is a materialized array or a single
 * reference, so callers can terminate or move characters while iterating.
 */
using System.Collections.Generic;
using System.Linq;
using TelreLin.Content;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Scripting;

internal static class ScriptTargets
{
    public static IEnumerable<Character> InArea(ScriptScene scene, string area, string type, Factions factions,
                                                         bool exact = false)
    {
        // An unknown area yields an empty array, not null.
        var characters = scene.Places.Area(LegacyHash(area))?.Characters;
        return characters is null
            ? System.Array.Empty<Character>()
            : characters.Where(c => type == "any" || string.Equals(c.Template.Id, type, System.StringComparison.OrdinalIgnoreCase) ||
                                    (exact ? c.Template.Factions == factions : (c.Template.Factions & factions) != 0)).ToArray();
    }
    public static Character? Player(ScriptScene scene,string name)
    {
        // Accepts exactly "player1" to "player4", case-sensitively, and maps the digit to player
        // id 0 to 3, so "player2" gives id 1.
        if (name.Length!=7 || !name.StartsWith("player",System.StringComparison.Ordinal) || name[6]<'1' || name[6]>'4') return null;
        var player = scene.World.Session?.Players.FirstOrDefault(p=>p.Id==name[6]-'1');
        // Returns an avatar only for a player that is Playing and has one; otherwise null.
        return player is{Playing:true,Avatar:{} avatar}?avatar:null;
    }
    public static Character? Named(ScriptScene scene,string name)
    {
        // Slot names go through Player; every other name is looked up by hashed unique id, and a
        // non-Character entity yields null.
        return name is "player1" or "player2" or "player3" or "player4"
            ? Player(scene,name)
            : scene.World.Entities.FindByUniqueId(LegacyHash(name)) as Character;
    }
    public static IEnumerable<Character> Avatars(ScriptScene scene)
    {
        return (scene.World.Session?.Players??System.Array.Empty<Gameplay.Player>()).Where(
            p=>p.Playing && p.Avatar!=null).Select(p=>p.Avatar).ToArray();
    }

    static int LegacyHash(string name) {
        return LegacyStringHash.Lower(name);
    }
}
