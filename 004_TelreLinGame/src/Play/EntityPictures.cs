using System.Numerics;
using TelreLin.Engine.Rendering;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Props;

namespace TelreLin.Game.Play;

/// <summary>One solid model to draw — with its bone transforms where it has any.</summary>
public readonly record struct DrawnModel(
    string Asset,
    Matrix4x4 World,
    Matrix4x4[]? Bones,
    Vector3 Tint,
    int Parts = -1,
    float? Emissive = null);

/// <summary>Gathers the solid models that the world's entities draw as.</summary>
public static class EntityPictures
{
    /// <summary>A missile is drawn three times at its own transform (see <see cref="Collect"/>).</summary>
    public const int MissileCopies = 3;

    /// <summary>The tint of a frozen gib.</summary>
    public static readonly Vector3 FrozenTint = new(0.6f, 0.8f, 1f);

    /// <summary>
    /// Fills <paramref name="into"/> with the models of the world's characters, props, items, gibs,
    /// books and live missiles; what has no look is skipped.
    /// </summary>
    /// <remarks>
    /// A missile whose look is a string draws that asset untinted; any other look is resolved through
    /// <paramref name="looks"/>.
    /// </remarks>
    public static void Collect(GameWorld world, Func<object, ModelLook?> looks, List<DrawnModel> into)
    {
        System.ArgumentNullException.ThrowIfNull(world);
        System.ArgumentNullException.ThrowIfNull(looks);
        System.ArgumentNullException.ThrowIfNull(into);
        // The list is reused between calls, so nothing from the last frame stays.
        into.Clear();
        foreach (var entity in world.Entities.Entities)
            switch (entity)
            {
                case Character character:
                    Add(character, looks, into);
                    break;
                // A prop or stored item whose template has no look falls out of the switch and is
                // not drawn.
                case PhysicsProp board when looks(board.Template) is { } boardLook:
                    into.Add(new DrawnModel(boardLook.Asset, board.Transform, null, boardLook.Tint));
                    break;
                case WorldItem stored when looks(stored.Item.Template) is { } storedLook:
                    into.Add(new DrawnModel(storedLook.Asset, stored.Transform, null, storedLook.Tint));
                    break;
                case Gib gib:
                    // A gib names its own asset and does not go through looks.
                    into.Add(new DrawnModel(gib.Model, gib.Transform, null,
                        gib.IsFrozen ? FrozenTint : Vector3.One));
                    break;
                case BookOfMagick book:
                    // Books always use the fixed book look, placed by translation only, with no
                    // rotation or scale.
                    into.Add(new DrawnModel(ModelLook.Book.Asset, Matrix4x4.CreateTranslation(book.Position), null, ModelLook.Book.Tint));
                    break;
                // Dead missiles and missiles with no look are skipped.
                case Missile { IsDead: false } missile when missile.Look is var look && look is not null:
                    {
                        // A string look bypasses the callback and draws untinted.
                        var resolved = look is string asset ? new ModelLook(asset, Vector3.One) : looks(look);
                        if (resolved is not null)
                            for (var index = 0; index < MissileCopies; index++)
                                into.Add(new DrawnModel(resolved.Asset, missile.Transform, null, resolved.Tint));
                    }
                    break;
            }
    }

    static void Add(Character character, Func<object, ModelLook?> looks, List<DrawnModel> into)
    {
        if (looks(character.Template) is { } body)
        {
            var bones = character.BoneTransforms;
            // An empty bone set becomes null, meaning unskinned. ToArray stores a fresh array for
            // this entry.
            into.Add(new DrawnModel(body.Asset, character.RootMatrix(), bones.Length > 0 ? bones.ToArray() : null, body.Tint));
        }
        foreach (var slot in character.Equipment)
        {
            var item = slot.Item;
            // Empty slots, hidden items and items with no look are skipped.
            if (item is not { IsVisible: true } || looks(item.Template) is not { } part)
                continue;
            into.Add(new DrawnModel(part.Asset, item.Transform, null, part.Tint));
        }
    }
}
