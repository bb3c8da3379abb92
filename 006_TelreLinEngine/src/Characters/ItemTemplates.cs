using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using TelreLin.Content;
using TelreLin.Content.Magicka;
using TelreLin.Content.Xna;
using TelreLin.Gameplay.Buffs;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using ContentCameraShakeEvent = TelreLin.Content.Magicka.CameraShakeEvent;
using ContentDamageEvent = TelreLin.Content.Magicka.DamageEvent;
using ContentDamageOwnerEvent = TelreLin.Content.Magicka.DamageOwnerEvent;
using ContentEffectEvent = TelreLin.Content.Magicka.EffectEvent;
using ContentItemRanged = TelreLin.Content.Magicka.ItemRanged;
using ContentRemoveEvent = TelreLin.Content.Magicka.RemoveEvent;
using ContentSoundEvent = TelreLin.Content.Magicka.SoundEvent;
using ContentSplashEvent = TelreLin.Content.Magicka.SplashEvent;

namespace TelreLin.Engine.Characters;

/// <summary>
/// Bakes an .item.xnb's typed blocks into the immutable template the gameplay layer reads.
/// </summary>
public static partial class ItemTemplates
{
    /// <summary>
    /// From the parsed content. The model files are loaded by the content pipeline and handed here:
    /// attach points come out of the bone list, bounds out of the vertex buffer, and the ranged
    /// weapon's box out of the projectile model.
    /// </summary>
    public static ItemTemplate From(ItemContent content, ModelContent? model = null, ModelContent? projectile = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        string name = content.Name;
        byte weaponClass = content.WeaponClass;
        int blockValue = content.BlockValue;
        ResistanceTable resistances = Resistances(content.Resistances);
        byte passive = content.PassiveAbility;
        float passiveValue = content.PassiveAbilityValue;
        float cooldown = content.CooldownTime;
        float range = content.Melee.Range;
        bool multiHit = content.Melee.MultiHit;
        bool pickable = content.Pickable;
        bool bound = content.Bound;
        Matrix4x4? handle = Point(model, "attach0");
        Matrix4x4? side = Point(model, "attach1");
        IReadOnlyList<EventGroup> melee = Events(content.Melee.Conditions);
        List<Aura> auras = [];
        auras.AddRange(content.Auras.Select(BuffTemplates.Aura));
        IReadOnlyList<Aura> exported = new Immutable<Aura>(auras);
        // Gun data follows the weapon class alone and ranged data follows the ranged conditions
        // alone, so an item may carry both or neither.
        GunTemplate? gun = Guns.IsGun((WeaponClass)content.WeaponClass) ? Gun(content.Ranged) : null;
        RangedTemplate? ranged = content.Ranged.RangedConditions.Count > 0 ? Ranged(content, projectile) : null;
        ItemBounds? bounds = Bounds(model);
        SpecialAbilityContent? special = content.SpecialAbility;
        ItemTemplate baked = new(name, (WeaponClass)weaponClass, blockValue, resistances, (PassiveAbility)passive,
            passiveValue, cooldown, range, multiHit, pickable, bound, handle, side, melee, exported, gun,
            ranged, bounds, special is null ? null : Special(special), content.SpecialRechargeTime ?? 0f)
        { Sounds = Sounds(content.Sounds), PauseSounds = content.PauseSounds };
        // Validate runs before the template is handed out, so bad content throws here and never
        // reaches the gameplay layer.
        baked.Validate();
        return baked;
    }

    /// <summary>
    /// An item's sounds as the gameplay layer stores them: lower-cased, at most four, without empty
    /// entries.
    /// </summary>
    public static IReadOnlyList<TemplateSound> Sounds(IReadOnlyList<SoundContent> sounds)
    {
        List<TemplateSound> result = [];
        // Empty cues are dropped before Take, so they do not use up any of the four slots: "", a,
        // b, c, d, e keeps a, b, c and d.
        result.AddRange(sounds.Where(static s => !string.IsNullOrEmpty(s.Cue))
            .Take(4).Select(static s => new TemplateSound(s.Cue.ToLowerInvariant(), (int)s.Banks)));
        return new Immutable<TemplateSound>(result);
    }

    /// <summary>
    /// A special ability goes out as the gameplay layer reads it: its type name, the animation
    /// raising it ("cast_self" when the content names none), its display name (null when empty)
    /// and its elements.
    /// </summary>
    [SuppressMessage("Maintainability", "MA0051:Method is too long", Justification = "translation between content and gameplay types")]
    internal static SpecialAbilityTemplate Special(SpecialAbilityContent content)
    {
        string type = content.TypeName;
        string animation = string.IsNullOrEmpty(content.Animation) ? "cast_self" : content.Animation;
        string? displayName = string.IsNullOrEmpty(content.DisplayName) ? null : content.DisplayName;
        List<TelreLin.Gameplay.Spells.Elements> elements = [];
        elements.AddRange(content.Elements);
        SpecialAbilityTemplate baked = new(type, animation, displayName, new Immutable<TelreLin.Gameplay.Spells.Elements>(elements));
        baked.Validate();
        return baked;
    }

    /// <summary>
    /// The root model the .item.xnb names, resolved against the item's asset. Null when the item has
    /// no model.
    /// </summary>
    internal static ModelContent? Model(ContentLoader loader, string itemAsset, ItemContent item) =>
        item.Model is null ? null : loader.LoadReference(itemAsset, item.Model).Root as ModelContent;

    /// <summary>
    /// The ranged weapon's own projectile model. Null when the item names none, has no ranged
    /// conditions or is of weapon class 17.
    /// </summary>
    internal static ModelContent? Projectile(ContentLoader loader, string itemAsset, ItemContent item) =>
        item.Ranged.RangedConditions.Count > 0 && item.WeaponClass != 17 && item.Ranged.ProjectileModel is not null
            ? loader.LoadReference(itemAsset, item.Ranged.ProjectileModel).Root as ModelContent
            : null;

    /// <summary>
    /// The collision box around the first mesh part's vertices, read through the vertex declaration
    /// the part names, from the first POSITION element with three floats. Null when the item has
    /// none -- a crown has no weapon box.
    /// </summary>
    [SuppressMessage("Maintainability", "MA0051:Method is too long", Justification = "guard-only preamble")]
    internal static ItemBounds? Bounds(ModelContent? model)
    {
        ModelMeshPartContent part;
        VertexDeclarationContent declaration;
        VertexElementContent position;
        Vector3 min, max;
        // No mesh, no vertex buffer, no part or no vertices means no box, but a part that names a
        // declaration that does not exist is treated as broken content and throws.
        if (model is null || model.Meshes is not [{ } mesh, ..] || mesh.VertexBuffer is not { } vertices ||
            mesh.Parts is not [{ } toPart, ..] || toPart.NumVertices <= 0)
            return null;
        part = toPart;
        if (part.VertexDeclarationIndex < 0 || part.VertexDeclarationIndex >= model.VertexDeclarations.Count)
            throw new InvalidDataException($"an item's mesh part uses declaration {part.VertexDeclarationIndex} of {model.VertexDeclarations.Count}");
        declaration = model.VertexDeclarations[part.VertexDeclarationIndex];
        // Only the first matching element is used. A Vector3 element is three floats, which is
        // where the 12 bytes in the check below come from.
        position = declaration.Elements.FirstOrDefault(static e => e.Usage == VertexElementUsageXna31.Position
            && e.Format == VertexElementFormatXna31.Vector3)
            ?? throw new InvalidDataException("an item's model has no positions");
        // The end of the last vertex's position must fit in the buffer: for 3 vertices of 32 bytes
        // with the position at offset 0 that is 2 * 32 + 0 + 12 = 76 bytes. The long product keeps
        // a huge vertex count or stride from wrapping round, and once this passes, every offset
        // the loop computes fits in an int.
        if ((long)(part.NumVertices - 1) * declaration.Stride + position.Offset + 12 > vertices.Data.Length)
            throw new InvalidDataException($"an item's model has {part.NumVertices} vertices of {declaration.Stride} bytes in {vertices.Data.Length} bytes");
        // The starting values are the extremes, so the first vertex replaces both. At least one
        // vertex is guaranteed above, so these never come back unchanged.
        min = new Vector3(float.MaxValue);
        max = new Vector3(float.MinValue);
        for (int v = 0; v < part.NumVertices; v++)
        {
            int p = v * declaration.Stride + position.Offset;
            // BitConverter reads in the machine's byte order.
            Vector3 point = new(BitConverter.ToSingle(vertices.Data, p),
                BitConverter.ToSingle(vertices.Data, p + 4), BitConverter.ToSingle(vertices.Data, p + 8));
            min = Vector3.Min(min, point);
            max = Vector3.Max(max, point);
        }
        return new ItemBounds(min, max);
    }

    /// <summary>
    /// A named bone's place in the model's own space: its rest transform pushed through its parents,
    /// since each bone's transform is relative to its parent. The last bone of that name wins.
    /// </summary>
    static Matrix4x4? Point(ModelContent? model, string name)
    {
        if (model is null) return null;
        Matrix4x4? result = null;
        // The loop does not stop at a match, so a later bone with the same name overwrites an
        // earlier result.
        for (int i = 0; i < model.Bones.Count; i++)
            if (string.Equals(model.Bones[i].Name, name, StringComparison.OrdinalIgnoreCase))
            {
                Matrix4x4 transform = XnaConversions.Matrix(model.Bones[i].Transform);
                int guard = 0;
                int? ancestor = model.Bones[i].Parent;
                while (ancestor is { } a)
                {
                    // An honest chain can visit each bone at most once. A walk longer than the
                    // bone count must have come back to a bone already passed.
                    if (++guard > model.Bones.Count) throw new InvalidDataException($"the bones above {name} go round in a circle");
                    transform = XnaConversions.Matrix(model.Bones[a].Transform) * transform;
                    ancestor = model.Bones[a].Parent;
                }
                result = transform;
            }
        return result;
    }

    static RangedTemplate Ranged(ItemContent content, ModelContent? projectile)
    {
        // The projectile's first mesh gives the box; without one, for weapon class 17, or for a
        // radius that is not positive it is 0.25.
        ContentItemRanged ranged = content.Ranged;
        // A projectile with no meshes, a missing projectile or class 17 all fall back to 0.25. A
        // radius of zero or less does as well, below.
        float radius = projectile?.Meshes is { Count: > 0 } meshes && content.WeaponClass != 17
            ? meshes[0].Bounds.Radius : 0.25f;
        // Elevation is stored in degrees and goes out in radians: 90 becomes about 1.571.
        return new(ranged.Range, Events(ranged.RangedConditions), ranged.Elevation * float.Pi / 180,
            ranged.Homing, ranged.Danger, ranged.Facing, radius > 0 ? radius : 0.25f);
    }

    static GunTemplate Gun(ContentItemRanged ranged) =>
        new(ranged.GunRange, ranged.GunClip, ranged.GunRate, ranged.GunAccuracy, ranged.TracerVelocity,
            Events(ranged.GunConditions), ranged.GunSound, ranged.GunMuzzleEffect, ranged.GunShellsEffect,
            Sprite(ranged.TracerSprite), Sprite(ranged.NonTracerSprite));

    internal static IReadOnlyList<EventGroup> Events(IReadOnlyList<EventCollectionContent> groups)
    {
        List<EventGroup> result = [];
        result.AddRange(groups.Select(static g =>
        {
            var condition = new EventCondition(g.Condition, g.Hitpoints, g.Elements, g.Threshold, g.Time, g.Repeat);
            List<ItemEvent> events = [];
            // Unknown event kinds map to null and are filtered out here. A group whose events are
            // all unknown is still kept, with an empty list.
            events.AddRange(g.Events.Select(Event).OfType<ItemEvent>());
            return new EventGroup(condition, new Immutable<ItemEvent>(events));
        }));
        return new Immutable<EventGroup>(result);
    }

    /// <summary>The gameplay event for a content event. Other kinds are null.</summary>
    static ItemEvent? Event(EventContent e) => e switch
    {
        ContentDamageEvent m => new TelreLin.Gameplay.Items.DamageEvent(Damage(m.Damage), m.VelocityBased),
        ContentDamageOwnerEvent o => new TelreLin.Gameplay.Items.DamageOwnerEvent(Damage(o.Damage), o.VelocityBased),
        ContentSoundEvent s => new TelreLin.Gameplay.Items.SoundEvent(s.Cue, (int)s.Banks, s.Magnitude),
        ContentEffectEvent f => new TelreLin.Gameplay.Items.EffectEvent(f.Effect, f.Follow, f.WorldAlign),
        ContentRemoveEvent r => new TelreLin.Gameplay.Items.RemoveEvent(r.Bounce),
        ContentSplashEvent h => new TelreLin.Gameplay.Items.SplashEvent(Damage(h.Damage), h.Radius),
        ContentCameraShakeEvent c => new TelreLin.Gameplay.Items.CameraShakeEvent(c.Ttl, c.Magnitude, c.FromPosition),
        _ => null,
    };

    internal static DamageEntry Damage(DamageContent d) =>
        new((TelreLin.Gameplay.Combat.AttackProperties)(int)(short)d.Attack, d.Elements, d.Amount, d.Magnitude);

    internal static ResistanceTable Resistances(IReadOnlyList<ResistanceContent> overrides) =>
        overrides.Aggregate(ResistanceTable.Neutral,
            static (table, r) => table.With(r.Elements, r.Multiplier, r.Modifier, r.StatusResistance));
}
