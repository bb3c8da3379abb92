using System;
using System.Numerics;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// <c>MagickType.Invisibility</c> ("cast_magick_self"): fades the caster out for 15 seconds (see
/// <see cref="Character.SetInvisible"/>).
/// </summary>
public sealed class Invisibility : Magick
{
    public Invisibility() : base(MagickType.Invisibility, "cast_magick_self") {}

    public override bool Execute(Character caster)
    {
        Sound(caster, "magick_invisibility");

        caster.SetInvisible(15f);

        return true;
    }
}

/// <summary>
/// <c>MagickType.Levitate</c> ("cast_magick_self"): lifts the caster off the ground (see
/// <see cref="Character.SetLevitate"/>).
/// </summary>
public sealed class Levitate : Magick
{
    public const float Duration = 30f;

    public Levitate() : base(MagickType.Levitate, "cast_magick_self") {}

    public override bool Execute(Character caster)
    {
        Sound(caster, "magick_haste");

        caster.SetLevitate(Duration);

        return true;
    }
}

/// <summary>
/// <c>MagickType.Teleport</c> ("cast_magick_self"): blinks the caster <see cref="Distance"/>
/// ahead along his facing, onto the ground below that point. Where there is no ground within
/// <see cref="Depth"/> below it the cast is refused.
/// </summary>
public sealed class Teleport : Magick
{
    public const float Distance = 10f;

    // How far below the destination the ground is looked for.
    public const float Depth = 4f;

    public const string DepartSound = "magick_teleporta";
    public const string ArriveSound = "magick_teleportb";

    public Teleport() : base(MagickType.Teleport, "cast_magick_self") {}

    public override bool Execute(Character caster) => To(caster, caster.Position + caster.Body.Facing * Distance);

    /// <summary>
    /// Moves the character onto the ground below <paramref name="point"/>, snapped to the nearest
    /// walkable spot where the level knows one; false if there is no ground there.
    /// </summary>
    public static bool To(Character character, Vector3 point)
    {
        ArgumentNullException.ThrowIfNull(character);

        // While the physics world is disposed or mid-step, nothing moves and the cast reports
        // false.
        if (character.World.IsDisposed || character.World.IsStepping) return false;

        // Snapping comes before the ground search, so the ray starts from the snapped point; with
        // no manager the raw point is used.
        point = character.Manager?.Walkable(point, Navigation.NavMovement.Default) ?? point;

        // From a point at height 10 the search reaches down to 6; refusal happens before any sound
        // or release.
        if (character.World.CastSegment(point, point - Vector3.UnitY * Depth) is not { } ground) return false;

        Sound(character, DepartSound);

        // Whatever holds him or is held by him is let go before he leaves.
        character.ReleaseEntanglement();
        character.ReleaseFromGripper();
        character.ReleaseAttachedCharacter();

        // Same placement as a revive: 0.1 above the hit, corrected by the body's height offset.
        character.Body.Body.Position = ground.Position + Vector3.UnitY * (0.1f - character.Body.HeightOffset);

        Sound(character, ArriveSound);

        return true;
    }
}
