// The stand-in Magicka install's writer (see Program.cs): the wizard's and goblin's templates, their
// items, and the models the characters and spells are drawn with.
using TelreLin.Content.Magicka;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Items;
using TelreLin.Tests.Content;
using Bone = TelreLin.StandIn.CharacterModels.Bone;
using Clip = TelreLin.StandIn.CharacterModels.Clip;

namespace TelreLin.StandIn;

/// <summary>
/// Writes the character templates, their skeletons and the items: the wizard the players play
/// (<c>data/characters/wizard</c>, the avatar a level opens with) and the goblin the levels' scripts spawn by
/// that name (<c>data/characters/goblin</c>), each over a skinned model of its own under
/// <c>Models/Characters</c> that is both its body and its skeleton; the wizard's staff and the goblin's blade
/// under <c>data/items</c>, with their models under <c>Models/Items</c>; and the models the spells draw. No cue
/// is named, so the sound part has none of these to match.
/// </summary>
internal static partial class Characters
{
    /// <summary>The blood type that draws and spills nothing (the engine's NoBlood).</summary>
    private const int NoBlood = 5;

    /// <summary>The bones both bodies have: a root, and a hand that holds their item.</summary>
    private static readonly Bone[] Bones = [new("root", -1, 0, 0, 0), new("hand", 0, 0.3f, 1f, -0.2f)];

    public static void Write(Install install)
    {
        install.Write("Models/Characters/skin.xnb", Install.Texture());
        install.Write("Models/Characters/wizard.xnb", CharacterModels.Skinned(Bones, WizardClips(), "skin"));
        install.Write("Models/Characters/goblin.xnb", CharacterModels.Skinned(Bones, GoblinClips(), "skin"));
        install.Write("Models/Items/wood.xnb", Install.Texture());
        install.Write("Models/Items/staff.xnb", CharacterModels.Item(1.2f, "wood"));
        install.Write("Models/Items/blade.xnb", CharacterModels.Item(0.8f, "wood"));
        install.Write("data/items/wizard/staff.xnb", Item("staff", WeaponClass.Staff, "../../../Models/Items/staff", range: 0, hurt: 0));
        install.Write("data/items/npc/goblin_blade.xnb",
            Item("goblin_blade", WeaponClass.SlashMedium, "../../../Models/Items/blade", range: 1.5f, hurt: 60));
        install.Write("data/characters/wizard.xnb", Wizard());
        install.Write("data/characters/goblin.xnb", Goblin());
        WriteSpellEffects(install);
        WriteSpellModels(install);
    }

    /// <summary>
    /// The models the spells draw, each over the blank picture <c>Models/Effects/blank</c>: the earth and ice
    /// missiles, the capsule the spell lights are drawn in and the runes under a life or arcane barrier, plain
    /// models; and the barriers and the mine, skinned ones
    /// posed by their own clips or, for the plain ice and earth barriers, by the clips of their
    /// <c>_animation</c> files, which hold no mesh. Every clip leaves the one bone at rest.
    /// </summary>
    private static void WriteSpellModels(Install install)
    {
        install.Write("Models/Effects/blank.xnb", Install.Texture());
        // An item's model is a plain model of positions, normals and texture coordinates, as these are read.
        foreach (string missile in new[] { "Earth0", "Earth1", "Earth2", "Earth3", "IceEarth0", "IceEarth1", "IceEarth2", "IceEarth3", "Ice3" })
            install.Write($"Models/Missiles/{missile}.xnb", CharacterModels.Item(0.3f, "../Effects/blank"));
        foreach (string plain in new[] { "Capsule", "runesLife", "runesArcane" })
            install.Write($"Models/Effects/{plain}.xnb", CharacterModels.Item(1, "blank"));
        Bone[] root = [new("root", -1, 0, 0, 0)];
        Clip[] rise = [new("rise", 1)];
        install.Write("Models/Effects/mine.xnb", CharacterModels.Skinned(root, [new("Take 001", 1)], "blank"));
        foreach (string posed in new[] { "icebarrier_tesla", "icebarrier_geyser", "iceBarrier_Earth", "earthBarrier_volcano" })
            install.Write($"Models/Effects/{posed}.xnb", CharacterModels.Skinned(root, rise, "blank"));
        foreach (string kind in new[] { "iceBarrier", "earthBarrier" })
        {
            install.Write($"Models/Effects/{kind}0_mesh.xnb", CharacterModels.Skinned(root, [], "blank"));
            install.Write($"Models/Effects/{kind}_animation.xnb", CharacterModels.Skinned(root, rise, null));
        }
    }

    /// <summary>
    /// One animation of a template: the name the game plays it by, the clip of the skeleton it shows, whether
    /// it loops, and its actions, each written whole (type, start, end and its own fields).
    /// </summary>
    private sealed record Animation(string Name, string Clip, bool Loop, params Action<XnbWriter>[] Actions);

    /// <summary>Casts the spell the staff holds (the queued elements) once the clip is under way.</summary>
    private static void CastFromStaff(XnbWriter xnb) =>
        xnb.String("castspell").Bytes(Install.Floats(0.1f, 0.9f)).Bytes([1]); // true: no named spell, the staff's

    /// <summary>The wizard: walks, casts every kind of spell from his staff, flinches and dies.</summary>
    private static byte[] Wizard()
    {
        // Each cast clip the cast state picks (force and area by spell type, self, the weapon and the charge)
        // shows the one "cast" clip and casts from the staff.
        string[] casts = ["cast_force_spray", "cast_force_projectile", "cast_force_shield", "cast_force_railgun",
            "cast_force_lightning", "cast_force_push", "cast_area_blast", "cast_area_ground", "cast_area_fireworks",
            "cast_area_lightning", "cast_area_push", "cast_self", "cast_sword", "cast_magick_self",
            "cast_magick_direct", "cast_magick_sweep", "cast_magick_global"];
        Animation[] animations =
        [
            new("idle", "idle", true), new("move_walk", "walk", true), new("hit", "hit", false),
            new("die0", "death", false), new("cast_charge", "element", true),
            .. casts.Select(name => new Animation(name, "cast", false, CastFromStaff)),
        ];
        return Template("wizard", Factions.Wizard, hitPoints: 1000, hitTolerance: 50, speed: 4, animations,
            equipment: (Character.StaffSlot, "../items/wizard/staff"), alertRadius: 0, ability: null);
    }

    /// <summary>The goblin: idles, walks to the wizard, strikes him with its blade, flinches and dies.</summary>
    private static byte[] Goblin()
    {
        Animation[] animations =
        [
            new("idle", "idle", true), new("move_walk", "walk", true), new("hit", "hit", false),
            new("die0", "death", false),
            // The blade strikes enemies from the middle of the swing.
            new("attack_melee0", "attack", false,
                x => x.String("dealdamage").Bytes(Install.Floats(0.3f, 0.7f)).Int(Character.WeaponSlot)
                    .Bytes([(byte)Content.Magicka.DamageTargets.Enemy])),
        ];
        // A melee ability: once a second, on an enemy within its reach (0 to 2), always worth taking, so the
        // goblin goes for the wizard from wherever it sees him.
        return Template("goblin", Factions.Evil, hitPoints: 300, hitTolerance: 20, speed: 3, animations,
            equipment: (Character.WeaponSlot, "../items/npc/goblin_blade"), alertRadius: 30,
            ability: x => x.String("melee").Bytes(Install.Floats(1)).Bytes([(byte)AbilityTarget.Enemy])
                .Bytes([1]).String("1").UInt(1).String("attack_melee0")
                .Bytes(Install.Floats(0, 2, 1)).UInt(1).Int(Character.WeaponSlot).Bytes([1]));
    }

    /// <summary>
    /// A character template (the CharacterTemplateReader's layout): its body <c>Models/Characters/name</c> (model
    /// and skeleton), its animations in the default set, one item held at the hand, and at most one ability.
    /// </summary>
    private static byte[] Template(string name, Factions factions, float hitPoints, int hitTolerance, float speed,
        Animation[] animations, (int Slot, string Item) equipment, float alertRadius, Action<XnbWriter>? ability)
    {
        string body = "../../Models/Characters/" + name;
        var xnb = new XnbWriter();
        xnb.Id(xnb.Reader("Magicka.ContentReaders.CharacterTemplateReader, Magicka"))
            .String(name).String("").Int((int)factions).Int(NoBlood).Bytes(new byte[7])
            .UInt(0).UInt(0).UInt(0) // no sounds, gibs or lights
            // Hit points, one bar, mortal; hit tolerance, knockdown tolerance, no score or experience.
            .Bytes(Install.Floats(hitPoints)).Int(1).Bytes([0]).Bytes(Install.Floats(0, 0)).Int(hitTolerance)
            .Bytes(Install.Floats(50)).Int(0).Int(0).Bytes([0, 0]).Int(0)
            // Panic, zap, length, radius, mass, speed, turn speed, bleed, stun.
            .Bytes(Install.Floats(0, 1, 1.5f, 0.5f, 80, speed, 10, 0, 0))
            .Int((int)SoundBanks.Default).String("").UInt(0) // no summon cue, no resistances
            .UInt(1).String(body).Bytes(Install.Floats(1, 1, 1, 1)) // the model, at scale 1, untinted
            .String(body).UInt(0); // the skeleton, no attached effects
        // The weapon classes' animation sets: the default one holds them all.
        xnb.UInt((uint)animations.Length);
        foreach (Animation animation in animations)
        {
            xnb.String(animation.Name).String(animation.Clip).Bytes(Install.Floats(1, 0.1f)).Bytes([animation.Loop ? (byte)1 : (byte)0])
                .UInt((uint)animation.Actions.Length);
            foreach (Action<XnbWriter> action in animation.Actions)
                action(xnb);
        }
        for (int set = 1; set < 27; set++)
            xnb.UInt(0);
        xnb.UInt(1).Int(equipment.Slot).String("hand").Bytes(Install.Floats(0, 0, 0)).String(equipment.Item);
        xnb.Int(0) // no event conditions
            // AI: alert radius, the group and avoidance weights, anger, distance, health; no flocking or grip.
            .Bytes(Install.Floats([alertRadius, .. new float[10], 1, 0])).Bytes([0]).Bytes(Install.Floats(0));
        xnb.UInt(ability is null ? 0u : 1u);
        ability?.Invoke(xnb);
        return xnb.UInt(0).UInt(0).UInt(0) // no moves, buffs or auras
            .Uncompressed();
    }

    /// <summary>
    /// An item (the ItemReader's layout) of this weapon class and model; a melee weapon when
    /// <paramref name="hurt"/> is above 0, its hits doing that much physical (earth) damage within
    /// <paramref name="range"/>.
    /// </summary>
    private static byte[] Item(string name, WeaponClass weaponClass, string model, float range, float hurt)
    {
        var xnb = new XnbWriter();
        xnb.Id(xnb.Reader("Magicka.ContentReaders.ItemReader, Magicka"))
            .String(name).String("").String("").UInt(0) // no display name, description or sounds
            .Bytes([1, 0]).Int(0).Bytes([(byte)weaponClass]).Bytes(Install.Floats(1)) // pickable, unbound, no block, cooldown
            .Bytes([0, 0, 0]).UInt(0).Bytes([0]).Bytes(Install.Floats(0)) // shown, no resistances or passive ability
            .UInt(0).UInt(0).Bytes([0]) // no effects, lights or special ability
            .Bytes(Install.Floats(range)).Bytes([0]);
        // The melee hit: damage on the struck one.
        if (hurt > 0)
            xnb.Int(1).Bytes([(byte)EventTrigger.Hit]).Int(0).Int(0).Bytes(Install.Floats(0, 0)).Bytes([1])
                .UInt(1).Bytes([0]).Int((int)AttackProperties.Damage).Int((int)Gameplay.Spells.Elements.Earth)
                .Bytes(Install.Floats(hurt, 1)).Bytes([0]);
        else
            xnb.Int(0);
        // No ranged or gun use: ranges, counts and names empty.
        xnb.Bytes(Install.Floats(0)).Bytes([0]).Bytes(Install.Floats(0, 0, 0, 0)).Int(0).Int(0).Bytes(Install.Floats(0))
            .String("").String("").String("").Bytes(Install.Floats(0)).String("").String("")
            .Int(0).String("").Int(0);
        return xnb.Bytes(Install.Floats(1)).String(model).UInt(0) // scale, the model, no auras
            .Uncompressed();
    }

    /// <summary>The wizard's clips: standing, striding, raising the staff for an element and for a cast,
    /// flinching and falling.</summary>
    private static Clip[] WizardClips() =>
    [
        .. Common(),
        new("element", 0.5f, ("hand", [(0.3f, 1f, -0.2f), (0.3f, 1.3f, -0.3f), (0.3f, 1f, -0.2f)])),
        new("cast", 0.6f, ("hand", [(0.3f, 1f, -0.2f), (0.2f, 1.4f, -0.6f), (0.3f, 1f, -0.2f)])),
    ];

    /// <summary>The goblin's clips: the common ones and a swing of the blade hand.</summary>
    private static Clip[] GoblinClips() =>
    [
        .. Common(),
        new("attack", 0.8f, ("hand", [(0.3f, 1.2f, 0f), (0.1f, 1f, -0.8f), (0.3f, 1f, -0.2f)])),
    ];

    /// <summary>Idle, walk, hit and death: the root bobbing, striding, jolting back and sinking.</summary>
    private static Clip[] Common() =>
    [
        new("idle", 1f, ("root", [(0, 0, 0), (0, 0.02f, 0), (0, 0, 0)])),
        new("walk", 0.8f, ("root", [(0, 0, 0), (0, 0.06f, 0), (0, 0, 0), (0, 0.06f, 0), (0, 0, 0)])),
        new("hit", 0.4f, ("root", [(0, 0, 0), (0, 0, 0.2f), (0, 0, 0)])),
        new("death", 1f, ("root", [(0, 0, 0), (0, -0.5f, 0.3f), (0, -0.9f, 0.4f)])),
    ];
}
