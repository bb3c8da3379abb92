// The stand-in's sound: Content/Audio/Settings.xgs, one .xsb a bank, Sounds.xwb and SoundList.xnb.
// Every cue is a short tone (a click for the menus) or silence (music and spoken lines). Each cue
// lives in one bank below, and Audio/SoundList names its bank, so a cue asked for under another
// bank (or under none, as the intro's and the map's narration are) is still found.
//
// The cues, by bank (the .xsb is named for the SoundBanks member):
//   GUI        ui_menu_mouseover, ui_menu_select, ui_menu_scroll, ui_menu_tomepage, ui_menu_increase,
//              ui_menu_decrease, ui_menu_bookopen (the Tome and its menus, the pause menu)
//   Foley      misc_thud01 (the sound volume's step; the menus play misc_* from Foley)
//   Music      music_menu, music_intro, music_fanfare, music_defeat; music_level for a level's
//              script or settings to play (silence)
//   Characters misc_hit_blood, boss_fafnir_confuse, boss_death_proximity, boss_death_death;
//              creature_grunt, creature_hurt, creature_die, creature_attack for character
//              templates and clips; cuts_int0 to cuts_int7 (the intro's lines), cuts_ch1 to cuts_ch3
//              for map cutscenes and dialog_line for dialog lines (silence)
//   Weapons    wep_deathblow, wep_death_scythe_swing, wep_death_scythe, staff_recharge01;
//              wep_swing, wep_hit for weapons and guns
//   Misc       misc_gib; misc_door for level scripts (playSound's default bank)
//   Additional woot_magick_judgment_fire, woot_magick_enchantment_debuff, magick_napalm,
//              magick_plane_passby
//   Materials  footstep_generic, footstep_gravel, footstep_grass, footstep_wood, footstep_snow,
//              footstep_stone, footstep_mud, footstep_water
//   Levels     ui_element_<element> (a player's conjured element: fire, cold, water, earth, life,
//              cure, shield, arcane, steam, ice, lightning)
//   Spells     spell_<element>_<kind> for the eleven elements (earth, water, cold, fire, lightning,
//              arcane, life, shield, ice, steam, poison) and the kinds self, area, blast, spray,
//              projectile and hit; spell_arcane_ray_stage3/4, spell_shield_self_ice,
//              spell_shield_self_earth, spell_earth_force, spell_ice_force, spell_mine_activate,
//              spell_projectile_precharge, spell_projectile_charge_loop, spell_earth_barrier_break,
//              spell_ice_barrier_break, spell_ice_earth_barrier_break, and the magicks' magick_*
//   Life       spell_shield, spell_<element>_barrier (arcane, cure, fire, life, lightning, shield,
//              steam, water, earth, ice, ice_earth), spell_mine01, spell_fire_onfire,
//              spell_water_drip, spell_ice_frozen, spell_arcane_ray_stage1/2, spell_life_ray_stage1/2
using System.Buffers.Binary;
using System.Text;
using TelreLin.Content.Audio;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay.Spells;
using TelreLin.Tests.Content;

namespace TelreLin.StandIn;

/// <summary>Writes the XACT settings, sound banks, wave bank and Audio/SoundList.</summary>
internal static class Sound
{
    /// <summary>The wave bank's name, which every sound bank names as the bank its waves are in.</summary>
    private const string WaveBank = "Sounds";

    /// <summary>The waves of the wave bank, by their index.</summary>
    private const int Silence = 0, Click = 1, Tone = 2;

    private const int SampleRate = 22050;

    /// <summary>FACT reads XACT 3's files: this content version, each file with its tool version.</summary>
    private const ushort ContentVersion = 46, SettingsTool = 42, SoundBankTool = 43;

    /// <summary>A volume byte of 0 dB, as XACT stores volumes.</summary>
    private const byte FullVolume = 180;

    /// <summary>The categories, their parents (0xFFFF none) and indexes; the game sets the volumes of
    /// Default and Music.</summary>
    private static readonly (string Name, ushort Parent)[] Categories = [("Global", 0xFFFF), ("Default", 0), ("Music", 0)];
    private const ushort DefaultCategory = 1, MusicCategory = 2;

    /// <summary>
    /// The variables: SpeedOfSound, the global FACT's 3D reads, and the three instance variables its
    /// 3D sets on every placed cue (accessibility 1 public, 2 read-only, 4 a cue's own).
    /// </summary>
    private static readonly (string Name, byte Access, float Initial, float Min, float Max)[] Variables =
    [
        ("SpeedOfSound", 0x03, 343.5f, 0f, 1000000f),
        ("Distance", 0x05, 0f, 0f, float.MaxValue),
        ("DopplerPitchScalar", 0x05, 1f, 0f, 4f),
        ("OrientationAngle", 0x05, 0f, -180f, 180f),
    ];

    /// <summary>The elements whose names make the spells' cue names, lower-cased as the game makes them.</summary>
    private static readonly string[] ElementNames = [.. new[]
    {
        Elements.Earth, Elements.Water, Elements.Cold, Elements.Fire, Elements.Lightning, Elements.Arcane,
        Elements.Life, Elements.Shield, Elements.Ice, Elements.Steam, Elements.Poison,
    }.Select(e => e.ToString().ToLowerInvariant())];

    public static void Write(Install install)
    {
        var banks = Banks();
        install.Write("Audio/Settings.xgs", Settings());
        install.Write("Audio/Sounds.xwb", WaveBankWriter.Write(WaveBank, Waves()));
        foreach ((SoundBanks bank, List<string> cues) in banks)
        {
            install.Write($"Audio/{bank}.xsb", SoundBankFile(bank, cues));
        }

        install.Write("Audio/SoundList.xnb", SoundList(banks.SelectMany(b => b.Value.Select(c => $"{b.Key}/{c}"))));
    }

    /// <summary>
    /// Each bank's cues, as the code plays them (the list at the top). A cue two banks name lives in
    /// the first, and the sound list sends the other's lookups there.
    /// </summary>
    private static Dictionary<SoundBanks, List<string>> Banks()
    {
        var banks = new Dictionary<SoundBanks, List<string>>();
        var placed = new HashSet<string>();
        void Put(SoundBanks bank, IEnumerable<string> cues)
        {
            List<string> own = banks.TryGetValue(bank, out var had) ? had : banks[bank] = [];
            own.AddRange(cues.Where(placed.Add));
        }

        Put(SoundBanks.GUI, ["ui_menu_mouseover", "ui_menu_select", "ui_menu_scroll", "ui_menu_tomepage",
            "ui_menu_increase", "ui_menu_decrease", "ui_menu_bookopen"]);
        Put(SoundBanks.Foley, ["misc_thud01"]);
        Put(SoundBanks.Music, ["music_menu", "music_intro", "music_fanfare", "music_defeat", "music_level"]);
        Put(SoundBanks.Characters, ["misc_hit_blood", "boss_fafnir_confuse", "boss_death_proximity", "boss_death_death",
            "creature_grunt", "creature_hurt", "creature_die", "creature_attack", "dialog_line",
            "cuts_ch1", "cuts_ch2", "cuts_ch3", .. Enumerable.Range(0, 8).Select(i => $"cuts_int{i}")]);
        Put(SoundBanks.Weapons, ["wep_deathblow", "wep_death_scythe_swing", "wep_death_scythe", "staff_recharge01",
            "wep_swing", "wep_hit"]);
        Put(SoundBanks.Misc, ["misc_gib", "misc_door"]);
        Put(SoundBanks.Additional, ["woot_magick_judgment_fire", "woot_magick_enchantment_debuff", "magick_napalm",
            "magick_plane_passby"]);
        Put(SoundBanks.Materials, ["footstep_generic", "footstep_gravel", "footstep_grass", "footstep_wood",
            "footstep_snow", "footstep_stone", "footstep_mud", "footstep_water"]);
        Put(SoundBanks.Levels, new[] { "fire", "cold", "water", "earth", "life", "cure", "shield", "arcane", "steam", "ice",
            "lightning" }.Select(e => "ui_element_" + e));
        Put(SoundBanks.Spells, [
            .. ElementNames.SelectMany(e => new[] { "self", "area", "blast", "spray", "projectile", "hit" }.Select(k => $"spell_{e}_{k}")),
            "spell_arcane_ray_stage3", "spell_arcane_ray_stage4", "spell_shield_self_ice", "spell_shield_self_earth",
            "spell_earth_force", "spell_ice_force", "spell_mine_activate", "spell_projectile_precharge",
            "spell_projectile_charge_loop", "spell_earth_barrier_break", "spell_ice_barrier_break",
            "spell_ice_earth_barrier_break",
            "magick_blizzard", "magick_charm", "magick_conflagration", "magick_corporealize", "magick_ctd", "magick_fail",
            "magick_fear", "magick_grease", "magick_haste", "magick_invisibility", "magick_meteor_preblast",
            "magick_nullify", "magick_propp", "magick_rain", "magick_raise_dead", "magick_revive", "magick_revive_cast",
            "magick_summon_death", "magick_summon_elemental", "magick_summon_phoenix", "magick_summon_phoenix_indoors",
            "magick_teleporta", "magick_teleportb", "magick_thunderbolt", "magick_thunderstorm", "magick_timewarp",
            "magick_tornado_rumble", "magick_tractorpull", "magick_vortex", "woot_magick_enchantment"]);
        Put(SoundBanks.Life, [
            "spell_shield", "spell_mine01", "spell_fire_onfire", "spell_water_drip", "spell_ice_frozen",
            "spell_arcane_ray_stage1", "spell_arcane_ray_stage2", "spell_life_ray_stage1", "spell_life_ray_stage2",
            .. new[] { "arcane", "cure", "fire", "life", "lightning", "shield", "steam", "water", "earth", "ice", "ice_earth" }
                .Select(e => $"spell_{e}_barrier")]);
        return banks;
    }

    /// <summary>The wave a cue plays: silence for music and spoken lines, a click for the menus, else a tone.</summary>
    private static int WaveOf(SoundBanks bank, string cue) =>
        bank == SoundBanks.Music || cue.StartsWith("cuts_", StringComparison.Ordinal) || cue == "dialog_line" ? Silence
        : bank is SoundBanks.GUI or SoundBanks.Foley ? Click
        : Tone;

    /// <summary>Three waves of 16-bit mono PCM: a tenth of a second of silence, a short click and a tone.</summary>
    private static WaveBankWave[] Waves()
    {
        WaveBankWave Wave(string name, float seconds, float hertz)
        {
            int count = (int)(SampleRate * seconds);
            byte[] data = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                // A fade over the whole wave, so it ends without a click of its own.
                double sample = 6000 * (1 - (double)i / count) * Math.Sin(2 * Math.PI * hertz * i / SampleRate);
                BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(i * 2), (short)sample);
            }

            return new WaveBankWave(0, count, new MiniWaveFormat(WaveFormat.Pcm, 1, SampleRate, 2, true), data, 0, 0, name);
        }

        return [Wave("silence", 0.1f, 0f), Wave("click", 0.03f, 1760f), Wave("tone", 0.12f, 440f)];
    }

    /// <summary>
    /// The global settings (.xgs) as FACT reads them: the header (signature, versions, the XACT
    /// platform, the counts and the offsets of each part), the categories, the variables, then the
    /// categories' and variables' name tables and names. No RPCs, no DSP presets.
    /// </summary>
    private static byte[] Settings()
    {
        const int header = 77, category = 10, variable = 13, nameIndex = 6;
        int categories = header;
        int variables = categories + Categories.Length * category;
        int categoryIndex = variables + Variables.Length * variable;
        int categoryNames = categoryIndex + Categories.Length * nameIndex;
        int variableIndex = categoryNames + Categories.Sum(c => c.Name.Length + 1);
        int variableNames = variableIndex + Variables.Length * nameIndex;

        var file = new Writer();
        file.Bytes("XGSF"u8).U16(ContentVersion).U16(SettingsTool).U16(0).U64(0).U8(3);
        file.U16((ushort)Categories.Length).U16((ushort)Variables.Length).U16(0).U16(0).U16(0).U16(0).U16(0);
        // Categories, variables, the first blob (empty, before the category name index), the category
        // name index, the second blob (empty), the variable name index, the two name lists, and no
        // RPC or DSP parts.
        file.U32(categories).U32(variables).U32(categoryIndex).U32(categoryIndex).U32(variableIndex).U32(variableIndex)
            .U32(categoryNames).U32(variableNames).U32(-1).U32(-1).U32(-1);
        foreach ((_, ushort parent) in Categories)
        {
            // No instance limit, no fades, the category's parent, full volume, and public.
            file.U8(0xFF).U16(0).U16(0).U8(0).U16(parent).U8(FullVolume).U8(1);
        }

        foreach ((_, byte access, float initial, float min, float max) in Variables)
        {
            file.U8(access).F32(initial).F32(min).F32(max);
        }

        Names(file, categoryNames, Categories.Select(c => c.Name));
        Names(file, variableNames, Variables.Select(v => v.Name));
        return file.ToArray();
    }

    /// <summary>A name index (each name's offset and no next entry), then the names, nul-ended.</summary>
    private static void Names(Writer file, int at, IEnumerable<string> names)
    {
        foreach (string name in names)
        {
            file.U32(at).U16(0xFFFF);
            at += name.Length + 1;
        }

        foreach (string name in names)
        {
            file.Name(name);
        }
    }

    /// <summary>
    /// A sound bank (.xsb) as FACT reads it: the header, the bank's and its wave bank's names
    /// (64 bytes each), one simple sound for each wave (one track playing it), one simple cue for
    /// each name playing its sound, then the cue names. No complex cues, variations, transitions or
    /// name hash.
    /// </summary>
    private static byte[] SoundBankFile(SoundBanks bank, List<string> cues)
    {
        const int header = 74, field = 64, sound = 12, cue = 5;
        int waveBanks = header + field;
        int sounds = waveBanks + field;
        int simpleCues = sounds + 3 * sound;
        int cueNames = simpleCues + cues.Count * cue;
        int namesLength = cues.Sum(c => c.Length + 1);

        var file = new Writer();
        // The signature, the versions, no checksum or time, and the Windows platform.
        file.Bytes("SDBK"u8).U16(ContentVersion).U16(SoundBankTool).U16(0).U64(0).U8(1);
        file.U16((ushort)cues.Count).U16(0).U16(0).U16(0).U8(1).U16(3).U16((ushort)namesLength).U16(0);
        // Simple cues, no complex ones, the names, an unknown, no variations or transitions, the
        // wave bank names, no hash or name index, and the sounds.
        file.U32(simpleCues).U32(-1).U32(cueNames).U32(0).U32(-1).U32(-1).U32(waveBanks).U32(-1).U32(-1).U32(sounds);
        file.Padded(bank.ToString(), field).Padded(WaveBank, field);
        ushort category = bank == SoundBanks.Music ? MusicCategory : DefaultCategory;
        for (ushort wave = 0; wave < 3; wave++)
        {
            // A simple sound: its flags, category, volume, pitch, priority and entry length, then the
            // wave's index and its wave bank's.
            file.U8(0).U16(category).U8(FullVolume).U16(0).U8(0).U16(sound).U16(wave).U8(0);
        }

        foreach (string name in cues)
        {
            // Flag 4: the cue plays the one sound at this offset.
            file.U8(0x04).U32(sounds + WaveOf(bank, name) * sound);
        }

        foreach (string name in cues)
        {
            file.Name(name);
        }

        return file.ToArray();
    }

    /// <summary>Audio/SoundList: an XNB list of strings, each a cue's bank and name ("GUI/ui_menu_select").</summary>
    private static byte[] SoundList(IEnumerable<string> entries)
    {
        var xnb = new XnbWriter();
        int list = xnb.Reader("Microsoft.Xna.Framework.Content.ListReader`1[[System.String, mscorlib]]");
        int text = xnb.Reader("Microsoft.Xna.Framework.Content.StringReader");
        string[] all = [.. entries];
        xnb.Id(list).Int(all.Length);
        foreach (string entry in all)
        {
            xnb.Id(text).String(entry);
        }

        return xnb.Uncompressed();
    }

    /// <summary>Little-endian fields, as XACT's Windows files hold them.</summary>
    private sealed class Writer
    {
        private readonly MemoryStream bytes = new();

        public Writer Bytes(ReadOnlySpan<byte> value) { bytes.Write(value); return this; }
        public Writer U8(byte value) { bytes.WriteByte(value); return this; }
        public Writer U16(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); return Bytes(b); }
        public Writer U32(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); return Bytes(b); }
        public Writer U64(ulong value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, value); return Bytes(b); }
        public Writer F32(float value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteSingleLittleEndian(b, value); return Bytes(b); }

        /// <summary>A nul-ended name.</summary>
        public Writer Name(string value) => Bytes(Encoding.ASCII.GetBytes(value + "\0"));

        /// <summary>A name in a field of <paramref name="width"/> bytes, padded with nuls.</summary>
        public Writer Padded(string value, int width)
        {
            byte[] field = new byte[width];
            Encoding.ASCII.GetBytes(value).CopyTo(field, 0);
            return Bytes(field);
        }

        public byte[] ToArray() => bytes.ToArray();
    }
}
