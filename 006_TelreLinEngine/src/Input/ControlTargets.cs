using System;
using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Characters.States;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Content;
using TelreLin.Engine.Scripting;

namespace TelreLin.Engine.Input;

/// <summary>
/// What "towards the cursor" means to a wand, and what a button press means to
/// the thing it pressed.
/// </summary>
public static class ControlTargets
{
    /// <summary>Reach of a pick under the cursor.</summary>
    public const float PickReach = 6f;

    /// <summary>How close a talker has to be to be spoken to.</summary>
    public const float TalkReach = 3f;

    /// <summary>How square on to what you ask for a talk must be.</summary>
    public const float AheadCosine = 0.7f;

    /// <summary>Stops everything the avatar was doing.</summary>
    public static void LetGo(Character avatar)
    {
        ArgumentNullException.ThrowIfNull(avatar);
        // Every cast type is released, so no held cast carries on once control is taken away.
        foreach (CastType cast in new[] { CastType.Force, CastType.Area, CastType.Self, CastType.Weapon })
        {
            avatar.ReleaseCast(cast);
        }
        avatar.IsBlocking = false;
        // An event keeps its own movement; only free movement is zeroed here.
        if (!avatar.IsInEvent)
        {
            avatar.Body.Movement = Vector3.Zero;
        }
    }

    /// <summary>What the cursor is over: a character (talk) or an item (pick).</summary>
    public static object? UnderCursor(Character avatar, ScriptScene scene, CursorPick cursor)
    {
        // A null manager gives an empty list, so the lookups below find nothing and only triggers
        // can match.
        var near = avatar.Manager?.Query(cursor.Ground, PickReach) ?? [];
        // Talkers win over items. One must share at least one faction bit with the avatar, have a
        // nonzero dialog and be crossed by the cursor ray.
        if (near.OfType<Character>().FirstOrDefault(c =>
            c != avatar && !c.IsPlayer && !c.IsDead && c.Dialog != 0
            && (c.Factions & avatar.Factions) != 0
            && c.SegmentIntersect(cursor.Ray, 0f))
            is { } talker)
        {
            return talker;
        }
        // Items are looked at only when no talker matched. Dead items and unpickable world items
        // are skipped.
        if (near.FirstOrDefault(e =>
            e is WorldItem { IsPickable: true, IsDead: false } or BookOfMagick { IsDead: false }
            && e.SegmentIntersect(cursor.Ray, 0f))
            is { } pickup)
        {
            return pickup;
        }
        // Triggers are found through their hashed Id. A trigger whose locator has no position is
        // skipped. A locator with no radius counts as radius 1, so the ray must pass within 1 of
        // it.
        return scene.Triggers.OfType<ScriptInteractable>()
            .Where(p => p.Enabled && p.Id is not null)
            .Select(p => (a: p, at: scene.Places.LocatorPosition(LegacyHash(p.Id!)),
                range: scene.Places.LocatorRadius(LegacyHash(p.Id!)) ?? 1f))
            .Where(p => p.at is { } at && Segment.DistanceSquared(cursor.Ray, new Segment(at, Vector3.Zero),
                out _, out _) <= p.range * p.range)
            .Select(p => p.a)
            .FirstOrDefault();
    }

    /// <summary>Whether a target is close enough to be worth acting on.</summary>
    public static bool InReach(Character avatar, ScriptScene scene, object target)
    {
        // Characters are measured flat, ignoring height: within 3 means squared 9 or less. Other
        // entities use full 3D distance plus their radius, e.g. radius 0.5 reaches 3.
        return target switch
        {
            Character c => Flat(c.Position - avatar.Position) <= TalkReach * TalkReach && !c.IsDead,
            Entity e when !e.IsDead => Vector3.Distance(e.Position, avatar.Position) <= 2.5f + e.Radius,
            ScriptInteractable p when p.Enabled
                && scene.Places.LocatorPosition(LegacyHash(p.Id!)) is { } at =>
                    Flat(at - avatar.Position) <= MathF.Pow(MathF.Max(
                        scene.Places.LocatorRadius(LegacyHash(p.Id!)) ?? 1f,
                        avatar.Template.Radius), 2f),
            _ => false,
        };
    }

    /// <summary>Where a target is, for looking at it and for pointing at it.</summary>
    public static Vector3 Where(ScriptScene scene, object target) => target switch
    {
        Entity e => e.Position,
        ScriptInteractable p => scene.Places.LocatorPosition(LegacyHash(p.Id!)) ?? default,
        _ => default,
    };

    /// <summary>
    /// Picks a thing up, or starts to talk to it, or says a scripted use of it
    /// is underway.
    /// </summary>
    /// <remarks>
    /// Talking is a <see cref="StartDialogRequest"/> to the stage rather than
    /// straight to a screen.
    /// </remarks>
    public static void Use(Character avatar, ScriptScene scene, object target)
    {
        // Targets of any other type do nothing.
        switch (target)
        {
            case WorldItem item:
                avatar.PickUp(item);
                break;
            case BookOfMagick book:
                avatar.PickUp(book);
                break;
            case Character speaker:
                scene.Stage.Request(new StartDialogRequest(speaker.Dialog, speaker, null, null, false, avatar));
                break;
            case ScriptInteractable place:
                place.Interact(avatar);
                break;
        }
    }

    /// <summary>
    /// What is ahead of the avatar, by where the wand is pointing, for pressing
    /// Interact at.
    /// </summary>
    /// <remarks>
    /// The first thing in front of the body that is talkable, pickable, or a
    /// scripted trigger. Reach is about the thing and the avatar rather than a
    /// radius around the cursor.
    /// </remarks>
    public static object? Ahead(Character avatar, ScriptScene scene)
    {
        ArgumentNullException.ThrowIfNull(avatar);
        ArgumentNullException.ThrowIfNull(scene);
        // Facing is flattened so looking up or down does not change what counts as ahead.
        Vector3 facing = new(avatar.Body.Facing.X, 0, avatar.Body.Facing.Z);
        bool InFront(Vector3 at)
        {
            Vector3 to = at - avatar.Position;
            to.Y = 0;
            // Something right on top of the avatar has no direction and is never in front. A
            // cosine of 0.7 allows about 45 degrees either side of facing.
            return to.LengthSquared() > 1e-6f
                && Vector3.Dot(Vector3.Normalize(to), Vector3.Normalize(facing)) >= AheadCosine;
        }
        if ((avatar.Manager?.Query(avatar.Position, TalkReach) ?? [])
                .OfType<Character>().FirstOrDefault(c => c != avatar && !c.IsPlayer
                    && !c.IsDead && c.Dialog != 0 && (c.Factions & avatar.Factions) != 0
                    && InFront(c.Position)) is { } talker)
        {
            return talker;
        }
        // The 4.5 query only gathers candidates; InReach decides the real reach from each item's
        // radius.
        if ((avatar.Manager?.Query(avatar.Position, 4.5f) ?? [])
                .FirstOrDefault(e =>
                    e is WorldItem { IsPickable: true, IsDead: false } or BookOfMagick { IsDead: false }
                    && InReach(avatar, scene, e) && InFront(e.Position)) is { } item)
        {
            return item;
        }
        return scene.Triggers.OfType<ScriptInteractable>()
            .FirstOrDefault(p => p.Enabled && p.Id is not null
                && InReach(avatar, scene, p)
                && (Flat(Where(scene, p) - avatar.Position) <= avatar.Template.Radius * avatar.Template.Radius
                    || InFront(Where(scene, p))));
    }

    /// <summary>
    /// Squared length on the ground plane, so callers compare against squared reaches and no square
    /// root is taken.
    /// </summary>
    private static float Flat(Vector3 v) => v.X * v.X + v.Z * v.Z;

    private static int LegacyHash(string name) => LegacyStringHash.Compute(name);
}
