using System.Numerics;
using TelreLin.Content.Levels;
using TelreLin.Engine.Cameras;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Props;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Moves the camera to a locator in the level, or to its own ground point when there is none.
/// </summary>
public sealed class CameraMoveAction : ScriptAction {
	protected override void Execute() {
		ScriptStage stage = this.Scene.Stage;

		// The locator is read when the move begins.
		Microsoft.Xna.Framework.Vector3 position = this.Scene.Places.LocatorTransform(Hash(this.Target)) is { } at
			? new(at.M41, at.M42, at.M43)
			: stage.Camera.Ground;
		// The offset is added axis by axis while converting from System.Numerics to the XNA
		// vector. For example, a locator at (10,0,5) with an offset of (0,2,-1) ends at (10,2,4).
		var destination = new Microsoft.Xna.Framework.Vector3(position.X + this.Offset.X, position.Y + this.Offset.Y, position.Z + this.Offset.Z);

		// The camera's Interpolation is set from this action on the value MoveTo returns.
		stage.Camera = stage.Camera.MoveTo(destination, this.Time) with { Interpolation = this.Interpolation };

		// The default of -1, zero, and non-finite values all leave the target magnification alone.
		if(this.Magnification > 0.0f && float.IsFinite(this.Magnification))
			stage.Camera = stage.Camera with { TargetMagnification = this.Magnification };

		// LockInput is passed on as it is, so false is passed too rather than skipped.
		this.Scene.LockInputToCamera(this.LockInput);
	}

	/// <summary>The locator the move ends on.</summary>
	/// <remarks>When it matches no locator, the move ends on the camera's own ground point.</remarks>
	public string Target { get; set; } = "";

	/// <summary>How far from <see cref="Target"/> the movement ends.</summary>
	public Vector3 Offset { get; set; }

	/// <summary>How long the movement takes.</summary>
	public float Time { get; set; } = 1.0f;

	/// <summary>The magnification the movement ends at; zero or less keeps the current one.</summary>
	public float Magnification { get; set; } = -1.0f;

	/// <summary>How the movement is interpolated.</summary>
	public CameraInterpolation Interpolation { get; set; } = CameraInterpolation.Interpolated;

	/// <summary>Whether player input keeps following the camera while the movement plays.</summary>
	public bool LockInput { get; set; } = false;
}

/// <summary>Releases the camera from a move or lock.</summary>
public sealed class CameraReleaseAction : ScriptAction {
	protected override void Execute() {
		// Input is unlocked from the camera on every release, whatever locked it.
		this.Scene.Stage.Camera = this.Scene.Stage.Camera.Release(this.Time, true, true);
		this.Scene.LockInputToCamera(false);
	}

	/// <summary>How long the release takes to come into effect.</summary>
	public float Time { get; set; } = 1.0f;
}

/// <summary>
/// Shakes the camera.
/// </summary>
public sealed class CameraShakeAction : ScriptAction {
	protected override void Execute() {
		this.Scene.Stage.Camera = this.Scene.Stage.Camera.Shake(this.Magnitude, this.Time);
	}

	/// <summary>The area the shake is given for.</summary>
	public string Area { get; set; } = "";

	/// <summary>The strength of the shake.</summary>
	public float Magnitude { get; set; }

	/// <summary>How long the shake lasts.</summary>
	public float Time { get; set; }
}

/// <summary>Changes how close in the camera looks.</summary>
public sealed class CameraMagnifyAction : ScriptAction {
	protected override void Execute() {
		// The magnification was already checked at load.
		this.Scene.Stage.Camera = this.Scene.Stage.Camera with { TargetMagnification = this.Magnification, Time = this.Time };
	}

	public override void Initialize() {
		// Unlike the move and position actions, where zero or less means "keep the current one",
		// here zero, negative and non-finite values fail the level load.
		if(this.Magnification <= 0.0f || !float.IsFinite(this.Magnification))
			throw new System.IO.InvalidDataException(
				$"<cameraMagnify>: the magnification {this.Magnification} must be positive");
	}

	/// <summary>The magnification the change ends at.</summary>
	public float Magnification { get; set; } = 1.0f;

	/// <summary>How long the change takes.</summary>
	public float Time { get; set; } = 1.0f;
}

/// <summary>Fades the screen in or out to a colour.</summary>
public sealed class FadeAction : ScriptAction {
	protected override void Execute() {
		// Each fade replaces the stage's current Fade value.
		this.Scene.Stage.Fade = new(this.FadeIn, this.Color, this.Time, this.Override);
	}

	/// <summary>Whether the fade brings the screen in, or back out to transparent.</summary>
	public bool FadeIn { get; set; }

	/// <summary>The colour the fade reaches; its alpha scales how much it covers.</summary>
	public Vector4 Color { get; set; }

	/// <summary>How long the fade takes.</summary>
	public float Time { get; set; }

	/// <summary>Whether the fade stops other fades from changing it while it lasts.</summary>
	public bool Override { get; set; }
}

/// <summary>
/// Starts a cutscene.
/// </summary>
public sealed class CutsceneAction : ScriptAction {
	/// <inheritdoc/>
	public override void Replay() => this.Scene.BeginCutscene(
		this.OnSkip.Length > 0 ? Hash(this.OnSkip) : 0, true, this.KillDialogs);

	/// <summary>The trigger fired when the player skips the cutscene.</summary>
	public string OnSkip { get; set; } = "";

	/// <summary>Whether the cutscene bars skip their movement.</summary>
	public bool SkipBarMove { get; set; }

	/// <summary>Whether the scripted cutscene should kill all other dialog messages.</summary>
	public bool KillDialogs { get; set; } = true;

	/// <summary>
	/// A replay always passes true for skipping the bar movement. Only a live run uses SkipBarMove.
	/// </summary>
	protected override void Execute() => this.Scene.BeginCutscene(
		this.OnSkip.Length > 0 ? Hash(this.OnSkip) : 0, this.SkipBarMove, this.KillDialogs);
}

/// <summary>Ends the running cutscene.</summary>
public sealed class EndCutsceneAction : ScriptAction {
	/// <inheritdoc/>
	public override void Replay() => this.Scene.EndCutscene(true);

	/// <summary>Whether the cutscene bars skip their movement.</summary>
	public bool SkipBarMove { get; set; }

	/// <summary>
	/// As with the cutscene start, a replay always skips the bar movement.
	/// </summary>
	protected override void Execute() => this.Scene.EndCutscene(this.SkipBarMove);
}

/// <summary>Takes the world's input away from the player.</summary>
public sealed class DisableInputAction : ScriptAction {
	/// <inheritdoc/>
	public override void Replay() => this.Execute();

	protected override void Execute() => this.Scene.Stage.LimitInput(this.Scene.Level);
}

/// <summary>Gives the world's input back to the player.</summary>
public sealed class EnableInputAction : ScriptAction {
	/// <inheritdoc/>
	public override void Replay() => this.Execute();

	protected override void Execute() => this.Scene.Stage.UnlimitInput(this.Scene.Level);
}

/// <summary>Locks the camera into a level area's box.</summary>
public sealed class CameraLockAction : ScriptAction {
	/// <summary>How long the camera takes to reach the lock.</summary>
	public float Time { get; set; } = 1.0f;

	/// <summary>The level area the camera is locked into.</summary>
	public string Area { get; set; } = "";

	protected override void Execute() {
		// Nothing happens when the area is missing or its key is ScriptPlaces.Any.
		if(this.Scene.Places.Area(Hash(this.Area)) is { } area && area.Key != ScriptPlaces.Any) {
			var lockedBox = new CameraBox(
				new(area.Corner.X, area.Corner.Y, area.Corner.Z),
				new(area.Sides.X, area.Sides.Y, area.Sides.Z),
				new(area.Orientation.X, area.Orientation.Y, area.Orientation.Z, area.Orientation.W));

			// The box is handed over in XNA types. Time sets how long the camera takes to reach
			// the lock.
			this.Scene.Stage.Camera = this.Scene.Stage.Camera.LockOn(lockedBox, this.Time);
		}
	}
}

/// <summary>
/// Offsets where the camera is pointed from where it is looking.
/// </summary>
public sealed class CameraBiasAction : ScriptAction {
	/// <summary>How long the bias takes to come into effect.</summary>
	public float Time { get; set; } = 20.0f;

	/// <summary>How far the camera is turned away from where it is looking.</summary>
	public Vector3 Bias { get; set; }

	protected override void Execute() {
		// Unless overridden, the bias takes 20 seconds to come in.
		this.Scene.Stage.Camera = this.Scene.Stage.Camera.WithBias(
			new(this.Bias.X, this.Bias.Y, this.Bias.Z), this.Time);
	}
}

/// <summary>Has the camera follow an entity.</summary>
public sealed class CameraFollowAction : ScriptAction {
	protected override void Execute() {
		// The followed entity is set before Follow() is called, so the camera follows this entity
		// and not the previous one.
		this.Scene.Stage.Followed = this.Scene.World.Entities.FindByUniqueId(Hash(this.Id));
		this.Scene.Stage.Camera = this.Scene.Stage.Camera.Follow();
	}

	/// <summary>The unique id of the entity the camera follows; empty for none.</summary>
	public string Id { get; set; } = "";
}

/// <summary>Puts the camera at a locator's position at once.</summary>
public sealed class CameraPositionAction : ScriptAction {
	protected override void Execute() {
		ScriptStage stage = this.Scene.Stage;

		// Falls back to the camera's ground point when there is no such locator.
		Microsoft.Xna.Framework.Vector3 position = this.Scene.Places.LocatorPosition(Hash(this.Target)) is { } at
			? new(at.X, at.Y, at.Z)
			: stage.Camera.Ground;
		stage.Camera = stage.Camera.At(position + new Microsoft.Xna.Framework.Vector3(this.Offset.X, this.Offset.Y, this.Offset.Z));

		if(this.Magnification > 0.0f && float.IsFinite(this.Magnification))
			stage.Camera = stage.Camera with { Magnification = this.Magnification, TargetMagnification = this.Magnification };
	}

	/// <summary>The locator the camera is put at.</summary>
	public string Target { get; set; } = "";

	/// <summary>How far offset from <see cref="Target"/> the camera is put.</summary>
	public Vector3 Offset { get; set; }

	/// <summary>The magnification to jump to; zero or less keeps the current one.</summary>
	public float Magnification { get; set; } = -1f;
}

/// <summary>Turns a camera effect on, until it is removed again.</summary>
public sealed class AddCameraEffectAction : ScriptAction {
	/// <inheritdoc/>
	public override void Replay() => this.Execute();

	/// <summary>One of the camera effect names the engine knows.</summary>
	public string Effect { get; set; } = "";

	protected override void Execute() => this.Scene.Stage.AddCameraEffect(this.Effect);
}

/// <summary>Turns a camera effect off.</summary>
public sealed class RemoveCameraEffectAction : ScriptAction {
	/// <inheritdoc/>
	public override void Replay() => this.Execute();

	/// <summary>The effect to remove — of the same name added.</summary>
	public string Effect { get; set; } = "";

	protected override void Execute() => this.Scene.Stage.RemoveCameraEffect(this.Effect);
}

/// <summary>Plays an animation of a level part.</summary>
public sealed class PlayAnimationAction : ScriptAction {
	/// <summary>The level part whose animation is played.</summary>
	public string Name { get; set; } = "";

	/// <summary>The speed to play it at; 1.0 is the clip's own speed.</summary>
	public float Speed { get; set; } = 1.0f;

	/// <summary>The time to start playing from; zero or less starts from wherever the clip starts.</summary>
	public float Start { get; set; } = -1.0f;

	/// <summary>The time to stop playing at; zero or less plays it to the end.</summary>
	public float End { get; set; } = -1.0f;

	/// <summary>Whether the part's children are played too.</summary>
	public bool Children { get; set; } = true;

	/// <summary>Whether the animation should loop.</summary>
	public bool Loop { get; set; }

	/// <summary>
	/// Whether an animation already playing as a loop should be left to carry on, rather than
	/// restarted from the chosen start time.
	/// </summary>
	public bool Resume { get; set; }

	/// <summary>
	/// A name that matches no level part does nothing.
	/// </summary>
	protected override void Execute() => this.Scene.Places.Part(this.Name)?.Play(
		this.Children, this.Start, this.End, this.Speed, this.Loop, this.Resume);
}

/// <summary>Spawns a visual effect somewhere in the level.</summary>
public sealed class SpawnEffectAction : ScriptAction {
	/// <inheritdoc/>
	public override void Replay() => this.Execute();

	/// <summary>The effect asset to play, by its asset name.</summary>
	public string Effect { get; set; } = "";

	/// <summary>The unique name to give the effect instance, for later starting or stopping.</summary>
	public string Name { get; set; } = "";

	/// <summary>The area to place the effect at.</summary>
	public string Area { get; set; } = "";

	/// <summary>The radius around the target the effect may be placed at.</summary>
	public float Range { get; set; }

	/// <summary>
	/// Placement draws from the scene's random source. Range is passed on unchanged.
	/// </summary>
	protected override void Execute() => this.Scene.Effects.Spawn(
		Hash(this.Name), this.Effect, this.Scene.Places.Placement(Hash(this.Area), this.Scene.Random), this.Range);
}

/// <summary>Sets previously spawned visual effects going again.</summary>
public sealed class StartEffectAction : ScriptAction {
	/// <inheritdoc/>
	public override void Replay() => this.Execute();

	/// <summary>
	/// The unique name the effect was spawned under; empty for the generated ones.
	/// </summary>
	public string Name { get; set; } = "";

	protected override void Execute() =>
		this.Scene.Effects.Start(this.Name.Length == 0 ? this.Scene.Effects.Generated() : Hash(this.Name));
}

/// <summary>Stops visual effects, for as long as they are not started again.</summary>
public sealed class StopEffectAction : ScriptAction {
	/// <inheritdoc/>
	public override void Replay() => this.Execute();

	/// <summary>
	/// The unique name the effect was spawned under.
	/// </summary>
	public string Name { get; set; } = "";

	protected override void Execute() => this.Scene.Effects.Stop(Hash(this.Name));
}
