/*
 * Moves a character found by unique ID to a named locator. An effect spawns at its old spot and at
 * the locator. The body is dropped onto the ground below the locator, stopped and turned to the
 * locator's forward direction, then a sound plays at the new position. An empty Effect or Sound
 * falls back to its default.
 */
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Moves a character to a named locator, with a burst of magick at both ends.
/// </summary>
public sealed class TeleportAction : ScriptAction
{
    public const string DefaultEffect = "magick_teleport_appear";

    public const string DefaultSound = "magick_teleportb";

    public string Effect { get; set; } = "";

    public string Sound { get; set; } = "";

    public string Id { get; set; } = "";

    public string Target { get; set; } = "";

    public override void Replay() => Execute();

    protected override void Execute()
    {
        // Nothing happens with no Id, with a target that is not a character, or while the physics
        // world is stepping.
        if (Id.Length == 0 || Scene.World.Entities.FindByUniqueId(Hash(Id)) is not Gameplay.Characters.Character character
            || Scene.World.Physics.IsStepping)
        {
            return;
        }

        string effect = Effect.Length > 0 ? Effect : DefaultEffect;

        // the burst stays where the character stood before it moved
        Scene.Effects.Spawn(Scene.Effects.Generated(), effect, Matrix4x4.CreateTranslation(character.Position));

        // An unknown locator name yields the identity transform, placing the character at the
        // world origin.
        Matrix4x4 transform = Scene.Places.LocatorTransform(Hash(Target)) ?? Matrix4x4.Identity;
        Scene.Effects.Spawn(Scene.Effects.Generated(), effect, transform);

        Vector3 foot = transform.Translation;
        // A segment cast 4 units straight down, excluding the character's own body, finds the
        // ground; with no hit, the locator's height is kept.
        if (Scene.World.Physics.CastSegment(foot, foot - Vector3.UnitY * 4f, character.Body.Body) is { } hit)
        {
            foot = hit.Position;
        }

        // With the ground at y 2 and HeightOffset 0.5, the body is placed at y 2 + 0.1 - 0.5 =
        // 1.6.
        character.Body.Body.Position = foot + Vector3.UnitY * (0.1f - character.Body.HeightOffset);
        character.Body.Body.Velocity = Vector3.Zero;
        character.Body.Face(ScriptPlaces.Forward(transform));
        Scene.Stage.Request(new PlaySoundRequest(0, SoundBanks.Misc, Sound.Length > 0 ? Sound : DefaultSound, Volume: null, At: character.Body.Body.Position, Radius: 0, Apply3D: true));
    }
}
