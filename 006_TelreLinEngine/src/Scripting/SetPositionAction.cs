/*
 * Moves a named character to a placement in an area and snaps it to the ground below that point. A
 * vertical segment is cast from one unit above the placement down to four units below it. On a
 * hit, the body is set at the hit point offset by its height. On a miss, it is set at the raw
 * placement and always turned to face the placement's forward direction.
 */
using System.Numerics;
using TelreLin.Content.Levels;
using TelreLin.Gameplay.Characters;
using TelreLin.Physics;

namespace TelreLin.Engine.Scripting;

public sealed class SetPositionAction : ScriptAction
{
    public string Id { get; set; } = "";
    public string Area { get; set; } = "";
    public bool FacingDirection { get; set; }

    public override void Replay()
    {
        Execute();
    }

    protected override void Execute()
    {
        // Without an Id or a resolvable character there is nothing to move.
        if (this.Id.Length == 0) return;
        var character = ScriptTargets.Named(this.Scene,this.Id); if (character is null) return;
        var frame = Scene.Places.Placement(Hash(this.Area),Scene.Random); var position = frame.Translation;
        var up = position + Vector3.UnitY;
        var hit = Scene.World.Physics.CastSegment(up,up - Vector3.UnitY * 5f,character.Body.Body,true);
        // Zeroing velocity keeps the body from carrying old motion after the teleport.
        character.Body.Body.Velocity = Vector3.Zero;
        character.Body.Body.Position = hit?.Position - Vector3.UnitY*character.Body.HeightOffset ?? position;
        // Facing is applied on a miss, or on a hit only when FacingDirection is set.
        if (!hit.HasValue || this.FacingDirection) character.Body.Face(ScriptPlaces.Forward(frame));
    }
}
