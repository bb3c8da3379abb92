/*
 * Parses character, item and physics-entity templates from XNB data and publishes the three
 * parsers in a table keyed by reader name. Each top-level reader pulls fields from one shared
 * XnbContentReader in strict stream order. Small helpers handle repeated structures such as
 * damage, resistances, lights, sounds, animation sets and event collections. Abilities, buffs,
 * auras, animation actions and events are each read as a tag plus shared fields, followed by a
 * tail chosen by that tag. An unknown tag throws InvalidDataException because the length of its
 * tail cannot be known. Counts are bounded only for event collections, character lights and
 * physics-entity lights.
 */
using Microsoft.Xna.Framework;
using TelreLin.Content.Xna;
using TelreLin.Content.Xnb;
using System;
using System.Collections.Generic;
using System.IO;

namespace TelreLin.Content.Magicka
{
    /// <summary>
    /// The <c>Magicka.ContentReaders</c> template readers, reading the
    /// <c>.mgc</c> XNBs of the Characters, Items and PhysEntities folders.
    /// </summary>
    internal static class TemplateReaders
    {
        /// <summary>
        /// Smallest encoded sizes of one buff and one aura, passed to ReadList as its first
        /// argument. 19 is the type byte, the visual byte, a 12-byte color, a 4-byte time to live
        /// and a string of at least one byte. 29 is three leading bytes, the color, a
        /// one-byte-minimum string, two floats, a second string and a faction int.
        /// </summary>
        private const int BuffHeaderSize = 19, AuraHeaderSize = 29;
        /// <summary>
        /// Number of animation sets stored for a character or an animated physics entity.
        /// ReadAnimationSets reads exactly this many with no count before them, so a different
        /// value would misalign every field after the sets.
        /// </summary>
        private const int WeaponClasses = 27;
        /// <summary>
        /// Per-element sizes in bytes. A damage is two ints and two floats (16), and a resistance
        /// is an int, two floats and a bool (13). A point light is 4+12+12+4+1+4+4 = 41, as read by
        /// ReadPointLight. Collision boxes reuse 41 because a one-byte string, two vectors and a
        /// quaternion also add up to 41.
        /// </summary>
        private const int DamageSize = 16, ResistanceSize = 13, PointLightSize = 41;
        /// <summary>
        /// Upper bounds checked after a count is known: ReadConditions rejects more than five event
        /// collections, and ReadCharacter rejects more than four attached lights.
        /// </summary>
        private const int MaxEventCollections = 5, MaxCharacterLights = 4;

        #region Generic parts

        /// <summary>
        /// Every ability starts with a shared header of type, cooldown, target, optional fuzzy expression and
        /// idle animations. Only the fields after it depend on the type. Type names are matched
        /// case-insensitively, and an unknown name throws because its trailing fields cannot be
        /// skipped.
        /// </summary>
        private static AbilityContent ReadAbility(XnbContentReader r)
        {
            string type = r.ReadString();
            float cooldown = r.ReadSingle();
            var target = (AbilityTarget)r.ReadByte();
            // True means a fuzzy expression follows; false leaves it null.
            string fuzzy = r.ReadBoolean() ? r.ReadString() : null;
            // Idle animation names are the last shared field, so the type-specific tail starts
            // right after them.
            IReadOnlyList<string> idles = ReadStrings(r);
            // Each tail is read inside a constructor argument list, and C# evaluates arguments
            // left to right. Argument order is therefore stream order, and reordering parameters
            // would silently misread the data.
            switch (type.ToLowerInvariant())
            {
                case "block":
                    return new BlockAbility(cooldown, target, fuzzy, idles, r.ReadSingle(), r.ReadInt32());

                case "castspell":
                    return new CastSpellAbility(cooldown, target, fuzzy, idles, r.ReadSingle(),
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                        (CastType)r.ReadInt32(), ReadElements(r));

                case "confusegrip":
                    return new ConfuseGripAbility(cooldown, target, fuzzy, idles);

                case "damagegrip":
                    return new DamageGripAbility(cooldown, target, fuzzy, idles);

                case "removestatus":
                    return new RemoveStatusAbility(cooldown, target, fuzzy, idles);

                case "dash":
                    return new DashAbility(cooldown, target, fuzzy, idles,
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadVector3());

                case "elementsteal":
                    return new ElementStealAbility(cooldown, target, fuzzy, idles,
                        r.ReadSingle(), r.ReadSingle());

                case "gripcharacterfrombehind":
                    return new GripCharacterFromBehindAbility(cooldown, target, fuzzy, idles,
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

                case "jump":
                    return new JumpAbility(cooldown, target, fuzzy, idles,
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

                case "melee":
                    return new MeleeAbility(cooldown, target, fuzzy, idles,
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                        r.ReadList(4, static x => x.ReadInt32()), r.ReadBoolean());

                case "pickupcharacter":
                case "zombiegrip":
                    // Both names build the same class. The type string is passed in its stored
                    // casing, not lowercased, so the two variants can still be told apart.
                    return new PickUpCharacterAbility(cooldown, target, fuzzy, idles, type,
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadString());

                case "ranged":
                    return new RangedAbility(cooldown, target, fuzzy, idles,
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                        r.ReadList(4, static x => x.ReadInt32()));

                case "specialabilityability":
                    return new SpecialAbilityAbility(cooldown, target, fuzzy, idles,
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadInt32());

                case "throwgrip":
                    return new ThrowGripAbility(cooldown, target, fuzzy, idles,
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadList(DamageSize, ReadIntDamage));
            }
            throw new InvalidDataException($"unknown ability '{type}'");
        }

        /// <summary>
        /// Reads a header shared by all buffs: type byte, visual category, color, time to live and
        /// effect name. A tail chosen by the type byte follows. Types 0 and 1 read one float
        /// damage, type 2 a resistance with damage before magnitude, type 3 nothing, types 4 and 5
        /// one float, and types 6 to 8 two floats. Any other byte throws.
        /// </summary>
        private static BuffContent ReadBuff(XnbContentReader r)
        {
            byte type = r.ReadByte();
            var visual = (BuffVisualCategory)r.ReadByte();
            Vector3 color = r.ReadVector3();
            float ttl = r.ReadSingle();
            string effect = r.ReadString();
            return type switch
            {
                0 => new BoostDamageBuff(visual, color, ttl, effect, ReadDamage(r)),
                1 => new DealDamageBuff(visual, color, ttl, effect, ReadDamage(r)),
                2 => new ResistanceBuff(visual, color, ttl, effect, ReadBuffResistance(r)),
                3 => new UndyingBuff(visual, color, ttl, effect),
                4 => new BoostBuff(visual, color, ttl, effect, r.ReadSingle()),
                5 => new ReduceAggroBuff(visual, color, ttl, effect, r.ReadSingle()),
                6 or 7 or 8 => new ModifierBuff(visual, color, ttl, effect,
                    (ModifierBuffKind)type, r.ReadSingle(), r.ReadSingle()),
                _ => throw new InvalidDataException($"unknown buff type {type}"),
            };
        }

        /// <summary>A resistance whose damage is stored before its magnitude.</summary>
        private static ResistanceContent ReadBuffResistance(XnbContentReader r)
        {
            // Locals fix the stream order, damage first and magnitude second, while the
            // constructor receives magnitude first. ReadResistance passes its two floats in stream
            // order instead, so the two readers are not interchangeable.
            int elements = r.ReadInt32();
            float damage = r.ReadSingle();
            float magnitude = r.ReadSingle();
            return new ResistanceContent((Elements)elements, magnitude, damage, r.ReadBoolean());
        }

        /// <summary>
        /// The aura header is target, type, visual, color, effect, time to live, radius, target
        /// types and faction. Unlike a buff, the effect name comes before the time to live here.
        /// Type 0 embeds a complete buff, its header included, read by ReadBuff. Types 1 to 3 end
        /// with one float and type 4 with two.
        /// </summary>
        private static AuraContent ReadAura(XnbContentReader r)
        {
            var target = (AuraTarget)r.ReadByte();
            byte type = r.ReadByte();
            var visual = (BuffVisualCategory)r.ReadByte();
            Vector3 color = r.ReadVector3();
            string effect = r.ReadString();
            float ttl = r.ReadSingle();
            float radius = r.ReadSingle();
            string targetTypes = r.ReadString();
            int targetFaction = r.ReadInt32();
            return type switch
            {
                0 => new BuffAura(target, visual, color, effect, ttl, radius, targetTypes, targetFaction, ReadBuff(r)),
                1 => new DeflectAura(target, visual, color, effect, ttl, radius, targetTypes, targetFaction, r.ReadSingle()),
                2 => new BoostAura(target, visual, color, effect, ttl, radius, targetTypes, targetFaction, r.ReadSingle()),
                3 => new LifeStealAura(target, visual, color, effect, ttl, radius, targetTypes, targetFaction, r.ReadSingle()),
                4 => new LoveAura(target, visual, color, effect, ttl, radius, targetTypes, targetFaction,
                    r.ReadSingle(), r.ReadSingle()),
                _ => throw new InvalidDataException($"unknown aura type {type}"),
            };
        }

        /// <summary>
        /// Every action starts with a type name and start and end times, and the lowercased name
        /// selects the fields that follow. As with abilities, an unknown name throws because the
        /// rest of the action cannot be skipped.
        /// </summary>
        private static AnimationActionContent ReadAnimationAction(XnbContentReader r)
        {
            string type = r.ReadString();
            float start = r.ReadSingle();
            float end = r.ReadSingle();
            switch (type.ToLowerInvariant())
            {
                case "block": return new BlockAction(start, end, r.ReadInt32());
                case "breakfree": return new BreakFreeAction(start, end, r.ReadSingle(), r.ReadInt32());
                case "camerashake": return ReadCameraShake(r, start, end);
                // Here a true flag means no string follows and the name is null. This is the
                // reverse of the presence flag used for the ability's fuzzy expression.
                case "castspell": return new CastSpellAction(start, end, r.ReadBoolean() ? null : r.ReadString());
                case "crouch": return new CrouchAction(start, end, r.ReadSingle(), r.ReadSingle());
                case "damagegrip": return new DamageGripAction(start, end, r.ReadBoolean(),
                    r.ReadList(DamageSize, ReadDamage));
                case "dealdamage": return new DealDamageAction(start, end, r.ReadInt32(), (DamageTargets)r.ReadByte());
                case "detachitem": return new DetachItemAction(start, end, r.ReadInt32(), r.ReadVector3());
                case "ethereal": return new EtherealAction(start, end, r.ReadBoolean(), r.ReadSingle(), r.ReadSingle());
                case "footstep": return new FootstepAction(start, end);
                case "grip": return new GripAction(start, end, (GripType)r.ReadByte(),
                    r.ReadSingle(), r.ReadSingle(), r.ReadString(), r.ReadString(), r.ReadBoolean());
                case "gunfire": return new GunfireAction(start, end, r.ReadInt32(), r.ReadSingle());
                case "immortal": return new ImmortalAction(start, end, r.ReadBoolean());
                case "invisible": return new InvisibleAction(start, end, r.ReadBoolean());
                // Each optional float has its own flag before it: true reads the float, false
                // leaves it null. A jump therefore takes 6, 10 or 14 bytes after its times,
                // depending on the flags.
                case "jump": return new JumpAction(start, end, r.ReadSingle(),
                    r.ReadBoolean() ? r.ReadSingle() : null, r.ReadBoolean() ? r.ReadSingle() : null);
                case "move": return new MoveAction(start, end, r.ReadVector3());
                case "overkillgrip": return new OverkillGripAction(start, end);
                case "playeffect": return ReadPlayEffect(r, start, end);
                case "playsound": return new PlaySoundAction(start, end, r.ReadString(), (SoundBanks)r.ReadInt32());
                case "releasegrip": return new ReleaseGripAction(start, end);
                case "removestatus": return new RemoveStatusAction(start, end, r.ReadString());
                case "setitemattach": return new SetItemAttachAction(start, end, r.ReadInt32(), r.ReadString());
                case "spawnmissile": return new SpawnMissileAction(start, end, r.ReadInt32(),
                    r.ReadVector3(), r.ReadBoolean());
                case "specialability": return ReadSpecialAbilityAction(r, start, end);
                case "suicide": return new SuicideAction(start, end, r.ReadBoolean());
                case "throwgrip": return new ThrowGripAction(start, end);
                case "tongue": return new TongueAction(start, end, r.ReadSingle());
                case "weaponvisibility": return new WeaponVisibilityAction(start, end,
                    r.ReadInt32(), r.ReadBoolean());
            }
            throw new InvalidDataException($"unknown animation action '{type}'");
        }

        private static CameraShakeAction ReadCameraShake(XnbContentReader r, float start, float end)
        {
            r.ReadString();             // unused
            return new CameraShakeAction(start, end, r.ReadSingle(), r.ReadSingle());
        }

        private static PlayEffectAction ReadPlayEffect(XnbContentReader r, float start, float end)
        {
            PlayEffectAction action = new(start, end, r.ReadString(), r.ReadBoolean(), r.ReadString());
            // The trailing float is read after the action is built and is then dropped, which
            // leaves the reader at the start of the next action.
            r.ReadSingle();
            return action;
        }

        /// <summary>
        /// A negative loaded value means a special ability follows inline and is read. Zero or a
        /// positive value means nothing follows and the ability stays null. For example, -1 reads
        /// three strings and an element list, while 2 reads no further bytes.
        /// </summary>
        private static SpecialAbilityAction ReadSpecialAbilityAction(XnbContentReader r, float start, float end)
        {
            int loaded = r.ReadInt32();
            return new SpecialAbilityAction(start, end, loaded,
                loaded < 0 ? ReadSpecialAbility(r) : null);
        }

        /// <summary>
        /// Attack properties and elements are stored as ints, followed by two floats. ReadIntDamage
        /// has the same 16-byte layout except that the first of the two amounts is an int.
        /// </summary>
        private static DamageContent ReadDamage(XnbContentReader r)
            => new((AttackProperties)r.ReadInt32(), (Elements)r.ReadInt32(), r.ReadSingle(), r.ReadSingle());

        private static DamageContent ReadIntDamage(XnbContentReader r)
            => new((AttackProperties)r.ReadInt32(), (Elements)r.ReadInt32(), r.ReadInt32(), r.ReadSingle());

        /// <summary>
        /// The element int, then two floats passed in stream order, then the status bool.
        /// </summary>
        private static ResistanceContent ReadResistance(XnbContentReader r)
            => new((Elements)r.ReadInt32(), r.ReadSingle(), r.ReadSingle(), r.ReadBoolean());

        /// <summary>
        /// Like ReadResistance but without the trailing bool; status is always false. Each element
        /// takes 12 bytes, which matches the ReadList size used for physics entities.
        /// </summary>
        private static ResistanceContent ReadResistanceWithoutStatus(XnbContentReader r)
            => new((Elements)r.ReadInt32(), r.ReadSingle(), r.ReadSingle(), false);

        /// <summary>
        /// The cue name comes before its bank int, so one sound takes at least 5 bytes.
        /// </summary>
        private static SoundContent ReadSound(XnbContentReader r)
            => new(r.ReadString(), (SoundBanks)r.ReadInt32());

        private static GibContent ReadGib(XnbContentReader r)
            => new(r.ReadExternalReference(), r.ReadSingle(), r.ReadSingle());

        /// <summary>
        /// Attenuation, diffuse and ambient colors, specular and variation type go into locals, and
        /// the last two floats go straight into the constructor. The total is 41 bytes,
        /// PointLightSize.
        /// </summary>
        private static PointLightContent ReadPointLight(XnbContentReader r)
        {
            float attenuation = r.ReadSingle();
            Vector3 diffuse = r.ReadVector3();
            Vector3 ambient = r.ReadVector3();
            float specular = r.ReadSingle();
            var type = (LightVariationType)r.ReadByte();
            return new(attenuation, diffuse, ambient, specular, type, r.ReadSingle(), r.ReadSingle());
        }

        private static ModelVariantContent ReadModelVariant(XnbContentReader r)
            => new(r.ReadExternalReference(), r.ReadSingle(), r.ReadVector3());

        private static AttachedEffectContent ReadAttachedEffect(XnbContentReader r)
            => new(r.ReadString(), r.ReadString());

        /// <summary>
        /// Each entry is an int cast to Elements, which gives the minimum element size of 4.
        /// </summary>
        private static Elements[] ReadElements(XnbContentReader r)
            => r.ReadList(4, static x => (Elements)x.ReadInt32());

        /// <summary>
        /// Three strings followed by an element list. Items read it inline after their flag, and
        /// special-ability actions read it when their loaded value is negative.
        /// </summary>
        private static SpecialAbilityContent ReadSpecialAbility(XnbContentReader r)
            => new(r.ReadString(), r.ReadString(), r.ReadString(), ReadElements(r));

        /// <summary>
        /// 1 is the smallest encoding of a length-prefixed string.
        /// </summary>
        private static string[] ReadStrings(XnbContentReader r) => r.ReadList(1, static x => x.ReadString());

        /// <summary>
        /// No count comes before the sets: exactly WeaponClasses sets are read back to back. Each
        /// set is a list of named clip actions.
        /// </summary>
        private static AnimationSetContent[] ReadAnimationSets(XnbContentReader r)
        {
            AnimationSetContent[] sets = new AnimationSetContent[WeaponClasses];
            for (int i = 0; i < sets.Length; i++)
                sets[i] = new AnimationSetContent(r.ReadList(15,
                    static x => new NamedAnimation(x.ReadString(), ReadClipAction(x))));
            return sets;
        }

        /// <summary>
        /// A clip action is a name, two floats, a bool and a list of animation actions. 9 is the
        /// smallest action: a one-byte type string plus start and end times.
        /// </summary>
        private static AnimationClipActionContent ReadClipAction(XnbContentReader r) => new(
            r.ReadString(), r.ReadSingle(), r.ReadSingle(), r.ReadBoolean(), r.ReadList(9, ReadAnimationAction));

        /// <summary>
        /// Reads its own Int32 count instead of using ReadList, so the range is checked before the
        /// array is allocated. A count of 6 or -1 throws, and 0 gives an empty array. Each
        /// collection is a condition byte, an int, an element int, two floats, a bool and a list of
        /// events.
        /// </summary>
        private static EventCollectionContent[] ReadConditions(XnbContentReader r)
        {
            int count = r.ReadInt32();
            if (count < 0 || count > MaxEventCollections)
                throw new InvalidDataException($"{count} event collections; at most " +
                    $"{MaxEventCollections} are allowed");
            EventCollectionContent[] conditions = new EventCollectionContent[count];
            for (int i = 0; i < count; i++)
                conditions[i] = new(
                    (EventConditionType)r.ReadByte(),
                    r.ReadInt32(),
                    (Elements)r.ReadInt32(),
                    r.ReadSingle(),
                    r.ReadSingle(),
                    r.ReadBoolean(),
                    r.ReadList(1, ReadEvent));
            return conditions;
        }

        /// <summary>
        /// One type byte selects the fields of the event. Tags run from 0 to 16 with 7 absent, so 7
        /// and anything above 16 reach the default case and throw. Splash (1) uses the int-amount
        /// damage form, while damage events (0 and 16) use the float form.
        /// </summary>
        private static EventContent ReadEvent(XnbContentReader r)
        {
            byte type = r.ReadByte();
            return type switch
            {
                0 => new DamageEvent(ReadDamage(r), r.ReadBoolean()),
                1 => new SplashEvent(ReadIntDamage(r), r.ReadSingle()),
                2 => new SoundEvent((SoundBanks)r.ReadInt32(), r.ReadString(), r.ReadSingle(), r.ReadBoolean()),
                3 => new EffectEvent(r.ReadBoolean(), r.ReadBoolean(), r.ReadString()),
                4 => new RemoveEvent(r.ReadInt32()),
                5 => new CameraShakeEvent(r.ReadSingle(), r.ReadSingle(), r.ReadBoolean()),
                6 => new DecalEvent(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()),
                8 => new SpawnEvent(r.ReadString(), r.ReadString(), r.ReadString(),
                    r.ReadSingle(), (Order)r.ReadByte(), (ReactTo)r.ReadByte(), (Order)r.ReadByte(),
                    r.ReadSingle(), r.ReadVector3()),
                9 => new OverkillEvent(),
                10 => new SpawnGibsEvent(r.ReadInt32(), r.ReadInt32()),
                11 => new SpawnItemEvent(r.ReadString()),
                12 => new SpawnMagickEvent(r.ReadString()),
                13 => new SpawnMissileEvent(r.ReadString(), r.ReadVector3(), r.ReadBoolean()),
                14 => new LightEvent(ReadPointLight(r)),
                15 => new CastMagickEvent(r.ReadString(), ReadElements(r)),
                16 => new DamageOwnerEvent(ReadDamage(r), r.ReadBoolean()),
                _ => throw new InvalidDataException($"unsupported event type {type}"),
            };
        }

        #endregion

        #region Templates

        /// <summary>
        /// Reads a character strictly in stream order: identity and faction, then flags, sounds,
        /// gibs, lights, stats, summon sound, resistances, model variants, skeleton and attached
        /// effects. After those come the fixed block of animation sets, equipment, event
        /// conditions, AI weights, abilities, movement animations, buffs and auras. Each helper
        /// consumes exactly its own bytes, so dropping or reordering any read shifts every field
        /// after it.
        /// </summary>
        private static CharacterTemplateContent ReadCharacter(XnbContentReader r)
        {
            // CharacterTemplateReader
            string name = r.ReadString();
            string displayId = r.ReadString();
            var faction = (Factions)r.ReadInt32();
            int bloodType = r.ReadInt32();
            // Seven booleans in a row, passed to the result as separate arguments in the same
            // order.
            bool[] flags = new bool[7];
            for (int i = 0; i < flags.Length; i++)
                flags[i] = r.ReadBoolean();
            IReadOnlyList<SoundContent> sounds = r.ReadList(5, ReadSound);
            IReadOnlyList<GibContent> gibs = r.ReadList(9, ReadGib);
            IReadOnlyList<AttachedLightContent> lights = r.ReadList(42,
                static x => new AttachedLightContent(x.ReadString(), ReadPointLight(x)));
            // The light count is checked only after every light has been read, so an oversized
            // list is fully parsed before the exception. Five lights throw; four or fewer pass.
            if (lights.Count > MaxCharacterLights)
                throw new InvalidDataException($"{lights.Count} attached lights; " +
                    $"the original allows {MaxCharacterLights}");
            // 21 values in fixed order, with ints, floats and bools interleaved. The constructor's
            // parameter order must match this sequence exactly.
            var stats = new CharacterStats(
                r.ReadSingle(), r.ReadInt32(), r.ReadBoolean(), r.ReadSingle(), r.ReadSingle(),
                r.ReadInt32(), r.ReadSingle(), r.ReadInt32(), r.ReadInt32(), r.ReadBoolean(), r.ReadBoolean(),
                r.ReadInt32(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var summonElementBank = (SoundBanks)r.ReadInt32();
            string summonElementCue = r.ReadString();
            IReadOnlyList<ResistanceContent> resistances = r.ReadList(ResistanceSize, ReadResistance);
            IReadOnlyList<ModelVariantContent> variants = r.ReadList(17, ReadModelVariant);
            ExternalReference skeleton = r.ReadExternalReference();
            IReadOnlyList<AttachedEffectContent> attached = r.ReadList(2, ReadAttachedEffect);
            IReadOnlyList<AnimationSetContent> animations = ReadAnimationSets(r);
            IReadOnlyList<EquipmentContent> equipment = r.ReadList(18,
                x => new EquipmentContent(x.ReadInt32(), x.ReadString(), x.ReadVector3(), x.ReadExternalReference()));
            IReadOnlyList<EventCollectionContent> conditions = ReadConditions(r);
            // Thirteen floats, then a bool, then one final float.
            var weights = new CharacterAiWeights(
                r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadBoolean(), r.ReadSingle());
            IReadOnlyList<AbilityContent> abilities = r.ReadList(11, ReadAbility);
            IReadOnlyList<MoveAnimationsContent> moves = r.ReadList(5,
                static x => new MoveAnimationsContent((MovementProperties)x.ReadByte(), ReadStrings(x)));
            IReadOnlyList<BuffContent> buffs = r.ReadList(BuffHeaderSize, ReadBuff);
            IReadOnlyList<AuraContent> auras = r.ReadList(AuraHeaderSize, ReadAura);

            return new CharacterTemplateContent(
                name, displayId, faction, bloodType,
                flags[0], flags[1], flags[2], flags[3], flags[4], flags[5], flags[6],
                sounds, gibs, lights, stats, summonElementBank, summonElementCue, resistances, variants, skeleton,
                attached, animations, equipment, conditions, weights, abilities, moves, buffs, auras);
        }

        /// <summary>
        /// An item is its identity strings, sounds, pickup flags, weapon data, resistances, passive
        /// ability, effects and lights. An optional special ability follows, then the melee and
        /// ranged blocks, scale, model and auras.
        /// </summary>
        private static ItemContent ReadItem(XnbContentReader r)
        {
            string name = r.ReadString();
            string displayName = r.ReadString();
            string description = r.ReadString();
            IReadOnlyList<SoundContent> sounds = r.ReadList(5, ReadSound);
            bool pickable = r.ReadBoolean();
            bool bound = r.ReadBoolean();
            int blockValue = r.ReadInt32();
            byte weaponClass = r.ReadByte();
            float cooldownTime = r.ReadSingle();
            bool hideModel = r.ReadBoolean();
            bool hideEffect = r.ReadBoolean();
            bool pauseSounds = r.ReadBoolean();
            IReadOnlyList<ResistanceContent> resistances = r.ReadList(ResistanceSize, ReadResistance);
            byte passiveAbility = r.ReadByte();
            float passiveAbilityValue = r.ReadSingle();
            IReadOnlyList<string> effects = ReadStrings(r);
            IReadOnlyList<PointLightContent> lights = r.ReadList(PointLightSize, ReadPointLight);
            // The recharge time and the special ability appear together or not at all. When the flag is
            // false, both stay null and nothing is read.
            float? specialRechargeTime = null;
            SpecialAbilityContent special = null;
            if (r.ReadBoolean())
            {
                specialRechargeTime = r.ReadSingle();
                special = ReadSpecialAbility(r);
            }
            // Melee is a float, a bool and its own event collections, read directly after the
            // optional special ability.
            var melee = new ItemMelee(r.ReadSingle(), r.ReadBoolean(), ReadConditions(r));
            // Ranged contains two separate event-collection blocks with an external reference
            // between them. Left-to-right evaluation gives the earlier block to the first
            // ReadConditions call.
            var ranged = new ItemRanged(
                r.ReadSingle(), r.ReadBoolean(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                r.ReadSingle(), r.ReadInt32(), r.ReadInt32(), r.ReadSingle(),
                r.ReadString(), r.ReadString(), r.ReadString(), r.ReadSingle(),
                r.ReadString(), r.ReadString(), ReadConditions(r), r.ReadExternalReference(), ReadConditions(r));
            float scale = r.ReadSingle();
            ExternalReference model = r.ReadExternalReference();
            IReadOnlyList<AuraContent> auras = r.ReadList(AuraHeaderSize, ReadAura);

            return new ItemContent(name, displayName, description, sounds, pickable, bound,
                blockValue, weaponClass, cooldownTime, hideModel, hideEffect, pauseSounds,
                resistances, passiveAbility, passiveAbilityValue, effects, lights, specialRechargeTime, special, melee, ranged, scale,
                model, auras);
        }

        /// <summary>
        /// Physics-entity resistances use the 12-byte form without a status flag. The model is read
        /// as a nested object, and a flag decides whether a collision mesh follows in the layout
        /// LevelModelReader reads.
        /// </summary>
        private static PhysicsEntityTemplateContent ReadPhysicsEntity(XnbContentReader r)
        {
            bool movable = r.ReadBoolean();
            bool pushable = r.ReadBoolean();
            bool solid = r.ReadBoolean();
            float mass = r.ReadSingle();
            int maxHitPoints = r.ReadInt32();
            bool canHaveStatus = r.ReadBoolean();
            IReadOnlyList<ResistanceContent> resistances = r.ReadList(12, ReadResistanceWithoutStatus);
            IReadOnlyList<GibContent> gibs = r.ReadList(9, ReadGib);
            string hitEffect = r.ReadString();
            string hitSound = r.ReadString();
            string gibTrailEffect = r.ReadString();
            var model = r.ReadObject<ModelContent>();
            CollisionMeshContent collisionMesh = r.ReadBoolean() ? LevelModelReader.ReadCollisionMesh(r) : null;
            IReadOnlyList<CollisionBoxContent> boxes = r.ReadList(PointLightSize,
                static x => new CollisionBoxContent(x.ReadString(), x.ReadVector3(), x.ReadVector3(), x.ReadQuaternion()));
            // Each placed effect is a name and a 4x4 matrix, so one takes at least 1 + 64 = 65
            // bytes.
            IReadOnlyList<PlacedEffectContent> effects = r.ReadList(65,
                static x => new PlacedEffectContent(x.ReadString(), x.ReadMatrix()));
            // A light count must follow and must be zero. Any other value throws, because no light
            // layout is read here.
            if (r.ReadInt32() != 0)
                throw new InvalidDataException("physics entity lights are not implemented in the original");
            IReadOnlyList<EventCollectionContent> events = ReadConditions(r);
            string id = r.ReadString();
            PhysicsEntityAnimationContent animation = null;
            // The optional animation block is a float, model variants, a skeleton reference
            // present only when its own flag is true, attached effects and all WeaponClasses
            // animation sets. When the outer flag is false, nothing is read and animation stays
            // null.
            if (r.ReadBoolean())
                animation = new(r.ReadSingle(),
                    r.ReadList(17, ReadModelVariant),
                    r.ReadBoolean() ? r.ReadExternalReference() : null,
                    r.ReadList(2, ReadAttachedEffect), ReadAnimationSets(r));

            return new PhysicsEntityTemplateContent(movable, pushable, solid, mass, maxHitPoints, canHaveStatus,
                resistances, gibs, hitEffect, hitSound, gibTrailEffect, model, collisionMesh, boxes, effects,
                events, id, animation);
        }

        #endregion

        /// <summary>The template type readers keyed by reader name.</summary>
        public static IReadOnlyDictionary<string, XnbTypeReaderFunc> All { get; } =
            new Dictionary<string, XnbTypeReaderFunc>
            {
                ["CharacterTemplateReader"] = ReadCharacter,
                ["ItemReader"] = ReadItem,
                ["PhysicsEntityTemplateReader"] = ReadPhysicsEntity,
            };
    }
}
