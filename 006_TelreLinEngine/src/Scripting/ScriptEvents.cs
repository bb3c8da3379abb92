/*
 * Turns a script node's element children into AI event objects that move, animate, turn, kill or
 * loop an actor. Read keeps only element children, and Event picks a parser from the lowercased
 * element name. Each parser starts from defaults, applies the attributes in order (names matched
 * case-insensitively), and rejects any attribute it doesn't know. Number, format and argument
 * failures are rethrown as InvalidDataException prefixed with the element name. Move also uses the
 * places and random source to turn a named position into a locator transform or a random point in
 * an area.
 */
using System.Globalization;
using System.Numerics;
using System.Xml;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Gameplay;
using TelreLin.Gameplay.AI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Vector3 = System.Numerics.Vector3;
using Matrix = System.Numerics.Matrix4x4;

namespace TelreLin.Engine.Scripting;

public static class ScriptEvents {
    public static AiEvent[] Read(ScriptNode parent, ScriptPlaces places, System.Random random)
    {
        ArgumentNullException.ThrowIfNull(parent);

        // Text, comment and other non-element children are skipped, and event order follows
        // document order. The first child that fails throws, so no partial array is returned.
        return parent.Children.Where(c => c.Type == XmlNodeType.Element).Select(c => Event(c, places, random)).ToArray();
    }

    public static AiEvent Event(ScriptNode node, ScriptPlaces places, System.Random random)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(places);
        ArgumentNullException.ThrowIfNull(random);

        try {
            // An unknown element throws InvalidDataException here directly; the catch filter below
            // doesn't match that type, so it isn't wrapped a second time.
            return node.Name.ToLowerInvariant() switch {
                "move" => Move(node, places, random),
                "animation" => Animation(node),
                "face" => Face(node),
                "kill" => Kill(node),
                "loop" => Loop(node),
                _ => throw new InvalidDataException("no AI event \"" + node.Name + "\"")
            };
        } catch (Exception e) when (e is FormatException or OverflowException or ArgumentException) {
            // The original exception is kept as the inner exception, and the message gains the
            // element name, e.g. "<move>: ...".
            throw new InvalidDataException("<" + node.Name + ">: " + e.Message, e);
        }
    }

    private static MoveAiEvent Move(ScriptNode node, ScriptPlaces places, System.Random random)
    {
        var position = Vector3.Zero;
        var facing = Vector3.Zero;
        const float defaultSpeed = 1f;
        var speed = defaultSpeed;
        var delay = 0f;
        var facingDirection = false;
        // Any attribute left out keeps these defaults: position and facing at zero, speed 1, no
        // delay, trigger 0.
        var trigger = 0;

        // A repeated attribute overwrites the earlier one, and order between different attributes
        // matters. A locator position sets facing, so a facingdirection vector written after it
        // wins, while one written before it is replaced.
        foreach (var attribute in node.Attributes) {
            switch (attribute.Name.ToLowerInvariant()) {
                case "position":
                    // Text with exactly three comma-separated parts is read as coordinates;
                    // anything else is treated as a place name.
                    if (Vector(attribute.Value) is { } p) {
                        position = p;
                    } else {
                        // The hashed name is tried as a locator first, then as an area. The
                        // ScriptPlaces.Any hash never reaches the area lookup. If nothing matches,
                        // position keeps its earlier value, which is zero by default.
                        var locator = LegacyStringHash.Lower(attribute.Value);
                        if (places.LocatorTransform(locator) is { } locatorMatrix) {
                            position = locatorMatrix.Translation;
                            facing = ScriptPlaces.Forward(locatorMatrix);
                        } else if (locator != ScriptPlaces.Any &&
                                   places.Area(locator) is { } area) {
                            // The point is drawn while parsing, so each Read with the same random
                            // source can place the event somewhere different.
                            position = area.RandomPoint(random);
                        }
                    }
                    break;
                case "facingdirection":
                    if (Vector(attribute.Value) is { } way) {
                        // A vector direction is normalized and also switches facing on. A
                        // direction like 0,0,0 throws FormatException.
                        facing = Unit(way);
                        facingDirection = true;
                    } else {
                        // bool.Parse takes only "true" or "false" in any letter case. With true,
                        // facing stays at the locator's forward vector or at zero.
                        facingDirection = bool.Parse(attribute.Value);
                    }
                    break;
                case "delay":
                    delay = Number(attribute.Value);
                    break;
                case "speed":
                    speed = Number(attribute.Value);
                    break;
                case "trigger":
                    trigger = LegacyStringHash.Lower(attribute.Value);
                    break;
                default:
                    throw Invalid(attribute);
            }
        }

        return new MoveAiEvent(trigger, delay, position, speed, facingDirection, facing);
    }

    private static AnimationAiEvent Animation(ScriptNode node)
    {
        // An empty animation name means none was given, and idle stays null unless idleanimation
        // appears. Both names are lowercased.
        var animation = "";
        string? idle = null;
        var blendTime = 0f;
        var delay = 0f;
        var trigger = 0;

        foreach (var attribute in node.Attributes) {
            switch (attribute.Name.ToLowerInvariant()) {
                case "animation":
                    animation = attribute.Value.ToLowerInvariant();
                    break;
                case "idleanimation":
                    idle = attribute.Value.ToLowerInvariant();
                    break;
                case "blendtime":
                    blendTime = Number(attribute.Value);
                    break;
                case "delay":
                    delay = Number(attribute.Value);
                    break;
                case "trigger":
                    trigger = LegacyStringHash.Lower(attribute.Value);
                    break;
                default:
                    throw Invalid(attribute);
            }
        }

        return new AnimationAiEvent(trigger, delay, animation, blendTime, idle);
    }

    private static FaceAiEvent Face(ScriptNode node)
    {
        const float defaultSpeed = 1f;

        var facing = Vector3.Zero;
        var speed = defaultSpeed;
        var delay = 0f;
        var target = 0;
        var trigger = 0;

        foreach (var attribute in node.Attributes) {
            switch (attribute.Name.ToLowerInvariant()) {
                case "facingdirection" or "target":
                    // Both attribute names take either a vector, which sets facing, or a name,
                    // which is hashed into target. Writing both attributes can set both fields.
                    if (Vector(attribute.Value) is { } way) {
                        facing = Unit(way);
                    } else {
                        target = LegacyStringHash.Lower(attribute.Value);
                    }
                    break;
                case "delay":
                    delay = Number(attribute.Value);
                    break;
                case "speed":
                    speed = Number(attribute.Value);
                    break;
                case "trigger":
                    trigger = LegacyStringHash.Lower(attribute.Value);
                    break;
                default:
                    throw Invalid(attribute);
            }
        }

        return new FaceAiEvent(trigger, delay, target, facing, speed);
    }

    private static KillAiEvent Kill(ScriptNode node)
    {
        // Without a remove attribute the actor is removed.
        var remove = true;
        var delay = 0f;
        var trigger = 0;

        foreach (var attribute in node.Attributes) {
            switch (attribute.Name.ToLowerInvariant()) {
                case "remove":
                    remove = bool.Parse(attribute.Value);
                    break;
                case "delay":
                    delay = Number(attribute.Value);
                    break;
                case "trigger":
                    trigger = LegacyStringHash.Lower(attribute.Value);
                    break;
                default:
                    throw Invalid(attribute);
            }
        }

        return new KillAiEvent(trigger, delay, remove);
    }

    private static LoopAiEvent Loop(ScriptNode node)
    {
        var reverse = false;
        var delay = 0f;
        var trigger = 0;

        foreach (var attribute in node.Attributes) {
            switch (attribute.Name.ToLowerInvariant()) {
                case "type":
                    // Only "loop" and "reverse" are accepted; other text throws FormatException,
                    // which Event then wraps.
                    reverse = attribute.Value.ToLowerInvariant() switch {
                        "loop" => false,
                        "reverse" => true,
                        _ => throw new FormatException("no loop type \"" + attribute.Value + "\"")
                    };
                    break;
                case "delay":
                    delay = Number(attribute.Value);
                    break;
                case "trigger":
                    trigger = LegacyStringHash.Lower(attribute.Value);
                    break;
                default:
                    throw Invalid(attribute);
            }
        }

        return new LoopAiEvent(trigger, delay, reverse);
    }

    /// <summary>
    /// Parses the "x,y,z" values scripts write positions and directions as.
    /// Returns null when the text names a place instead (e.g. locators).
    /// </summary>
    private static Vector3? Vector(string text)
    {
        // The list pattern needs exactly three parts, so "1,2" or "1,2,3,4" returns null and is
        // treated as a name. A name with exactly two commas throws in Number instead of falling
        // back.
        if (text.Split(',') is not [var x, var y, var z]) {
            return null;
        }

        return new Vector3(Number(x), Number(y), Number(z));
    }

    /// <summary>
    /// Turns a direction written by a script into a unit vector; a direction
    /// without a length fails.
    /// </summary>
    private static Vector3 Unit(Vector3 way)
        => way.LengthSquared() > 1e-12f && float.IsFinite(way.LengthSquared())
            ? Vector3.Normalize(way)
            : throw new FormatException($"the direction {way} has no length");

    /// <summary>
    /// The invariant culture means "1.5" parses the same way on every machine locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// The exception is returned for the caller to throw. Because it is an InvalidDataException,
    /// Event doesn't add the element name to its message.
    /// </summary>
    private static InvalidDataException Invalid(ScriptAttribute attribute)
        => new("no attribute \"" + attribute.Name + "\" in an AI event");
}
