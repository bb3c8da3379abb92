using System;

using System.Collections.Generic;

using System.IO;

using System.Numerics;

using TelreLin.Content;

using TelreLin.Engine.Characters;

using TelreLin.Engine.Rendering;

using TelreLin.Gameplay.Animation;

namespace TelreLin.Game.Menu;

/// <summary>
///	The book the menu's page lies in (<c>UI/ToM/background</c> and the book, page and flipping sheet models).
/// </summary>
/// <remarks>
///	The rig is posed on the camera's track, the book on the cover's, the two half pages on
///	the pair's.
/// </remarks>
public sealed class TomeBook
{
	public const string Rig = "UI/ToM/background";
	public const string Book = "UI/ToM/tome";
	public const string Stack = "UI/ToM/page";
	public const string Sheet = "UI/ToM/page_flip";

	/// <summary>The page's own field of view.</summary>
	public const float FieldOfView = 0.75f;

	public const float Near = 2f;

	public const float Far = 200f;

	/// <summary>Seconds after which the candle is lit on its own.</summary>
	public const float Lighting = 1.5f;

	/// <summary>Seconds before a click can open the book.</summary>
	public const float Opens = 1f;

	/// <summary>How much faster the wake-up plays once the book has been asked to open.</summary>
	public const float Hurry = 6f;

	/// <summary>The cross-fade from the wake-up into the resting clip.</summary>
	public const float Settling = 0.75f;

	private readonly AnimatedModel rig;
	private readonly AnimatedModel book;
	private readonly AnimatedModel stack;
	private readonly AnimatedModel sheet;
	private readonly AnimationClip open;
	private readonly AnimationClip close;
	private readonly AnimationClip openLeft;
	private readonly AnimationClip openRight;
	private readonly AnimationClip closeLeft;
	private readonly AnimationClip closeRight;

	private readonly AnimationClip wakeUp;
	private readonly AnimationClip rest;
	private readonly AnimationClip leaving;

	private readonly AnimationClip flipLeft;
	private readonly AnimationClip flipRight;

	/// <summary>
	/// Scratch space shared by Place and Palette, so each call overwrites what the last one
	/// sampled. Eighteen entries is the largest skeleton the constructor accepts.
	/// </summary>
	private readonly BonePose[] poses = new BonePose[18];
	private readonly Matrix4x4[] placed = new Matrix4x4[18];
	private readonly Matrix4x4[] skinned = new Matrix4x4[18];

	private readonly AnimationClock camera = new();
	private readonly AnimationClock cover = new();
	private readonly AnimationClock left = new();
	private readonly AnimationClock right = new();

	private readonly int cameraBone;
	private readonly Vector3 light;
	private Matrix4x4 view;

	/// <summary>Seconds since the book was made.</summary>
	private float time;

	/// <summary>Whether the book has been asked to open.</summary>
	private bool hurried;

	public TomeRiffle Riffle { get; } = new();

	public TomeBook(AnimatedModel rig, AnimatedModel book, AnimatedModel stack, AnimatedModel sheet, Candle candle)
	{
		ArgumentNullException.ThrowIfNull(rig);
		ArgumentNullException.ThrowIfNull(book);
		ArgumentNullException.ThrowIfNull(stack);
		ArgumentNullException.ThrowIfNull(sheet);

		this.rig = rig;
		this.book = book;
		this.stack = stack;
		this.sheet = sheet;
		Candle = candle ?? throw new ArgumentNullException(nameof(candle));
		// Sampling writes one entry per bone into the 18-entry scratch arrays, so a larger
		// skeleton is refused here rather than overrunning them. The book is held to six.
		if (book.Skeleton.Bones.Count > 6 || stack.Skeleton.Bones.Count > 18 || sheet.Skeleton.Bones.Count > 18 || rig.Skeleton.Bones.Count > 18)
			throw new InvalidDataException("the book's models have more bones than it draws");

		AnimationClip Clip(AnimatedModel model, string name, string what) =>
			model.Clips.GetValueOrDefault(name) ?? throw new InvalidDataException(what + " has no clip " + name);

		open = Clip(book, "open", Book);
		close = Clip(book, "close", Book);
		wakeUp = Clip(rig, "wakeup", Rig);
		rest = Clip(rig, "idle", Rig);
		leaving = Clip(rig, "exitlevel", Rig);
		openLeft = Clip(sheet, "open_left", Sheet);
		openRight = Clip(sheet, "open_right", Sheet);
		closeLeft = Clip(sheet, "close_left", Sheet);
		closeRight = Clip(sheet, "close_right", Sheet);
		flipLeft = Clip(sheet, "flip_left", Sheet);
		flipRight = Clip(sheet, "flip_right", Sheet);

		cameraBone = rig.Skeleton.IndexOf("camera");
		int lightBone = rig.Skeleton.IndexOf("Light");
		if (cameraBone is < 0 || lightBone is < 0)
			throw new InvalidDataException(Rig + " has no camera or light bone");
		light = rig.Skeleton.Bones[lightBone].BindPose.Translation;

		State = TomeBookState.Closed;
		// Starts shut: the cover and both half pages are held at the last frame of their closing
		// clips.
		Hold(cover, close);
		Hold(left, closeLeft);
		Hold(right, closeRight);
		// Started and then stopped at once, so the camera sits on the wake-up's first frame.
		// Update starts it for real because it is neither playing nor finished.
		camera.Start(wakeUp, loop: false);
		camera.Stop(); // posed at its first frame, not played
		// The candle starts unlit. Update raises it once Lighting has passed.
		Candle.Aim(0f, 0.2f, Hurry);
		Place();
	}

	/// <summary>
	///	Loads the book's models.
	/// </summary>
	/// <remarks>
	///	When any of them cannot be loaded the menu goes on without the book, and says so on
	///	the console.
	/// </remarks>
	public static TomeBook? Load(ContentLoader loader)
	{
		ArgumentNullException.ThrowIfNull(loader);
		AnimatedModel Model(string asset) => AnimatedModels.From(loader.LoadUncached(asset), asset);
		try
		{
			return new TomeBook(Model(Rig), Model(Book), Model(Stack), Model(Sheet), new Candle(new Random()));
		}
		catch (Exception exception) when (exception is not OutOfMemoryException)
		{
			Console.Error.WriteLine("TelreLin: the Tome's book is not shown (" + exception.Message + "); the page lies flat");
			return null;
		}
	}

	public Candle Candle { get; }

	public TomeBookState State { get; private set; }

	public bool IsOpen => State is TomeBookState.Open;
	public bool IsShut => State is TomeBookState.Closed or TomeBookState.Opening;

	/// <summary>Whether the sheets or the cover are still playing out.</summary>
	public bool IsLocked => !Riffle.IsOver || cover.IsPlaying;

	/// <summary>Whether the camera has not yet settled.</summary>
	public bool IsCameraMoving => camera.IsPlaying || camera.IsCrossFading;

	/// <summary>
	///	Asks the shut book to open: the wake-up then plays faster, and the book opens once it
	///	has finished.
	/// </summary>
	public bool AskToOpen()
	{
		// Opening is accepted only once, only from Closed, and only after more than Opens seconds.
		// At exactly 1 s it is still refused.
		if (State is not TomeBookState.Closed || hurried || time <= Opens) return false;
		hurried = true;
		// The hurried flag keeps this from compounding, so the wake-up plays at most six times
		// faster.
		camera.ClipSpeed *= Hurry;
		return true;
	}

	/// <summary>
	///	Puts the book straight into its open pose, with the candle lit.
	/// </summary>
	public void Settle()
	{
		// Shares the hurried flag with AskToOpen, so settling after a request does not speed the
		// camera up a second time.
		if (!hurried) camera.ClipSpeed *= Hurry;
		hurried = true;
		State = TomeBookState.Open;
		Hold(camera, rest);
		Hold(cover, open);
		Hold(left, openLeft);
		Hold(right, openRight);
		Candle.Aim(1f, 0.2f, Hurry);
		Place();
	}

	/// <summary>
	///	Opens the book and plays the rig's leaving clip, crossing back into its resting one.
	/// </summary>
	public void EndLevel()
	{
		// Settle leaves the camera on the resting clip; the leaving clip then replaces it and
		// fades back over one second.
		Settle();
		camera.Start(leaving, loop: false);
		camera.CrossFade(rest, 1f, loop: false);
		Place();
	}

	/// <summary>
	///	Riffles <paramref name="pages"/> sheets one after the other.
	/// </summary>
	/// <remarks>
	///	<see cref="IsLocked"/> is true until the last of them has settled.
	/// </remarks>
	public void Turn(bool forward, int pages)
	{
		Riffle.Start(forward ? flipLeft : flipRight, pages);
		State = Riffle.IsOver ? TomeBookState.Open : forward ? TomeBookState.RiffleForward : TomeBookState.RiffleBackward;
	}

	public TomeBookEvents Update(float dt)
	{
		// Negative, NaN and infinite steps are dropped whole. The negated comparison catches NaN,
		// which fails every comparison.
		if (!(dt >= 0f) || !float.IsFinite(dt)) return TomeBookEvents.None;
		TomeBookEvents events = TomeBookEvents.None;
		time += dt;

		// Wake-up handling stops as soon as the cross-fade into rest begins, so the opening below
		// fires only once.
		if (ReferenceEquals(camera.Clip, wakeUp) && !camera.IsCrossFading)
		{
			Candle.Aim(time > Lighting || hurried ? 1f : 0f, 0.2f, Hurry);

			if (!camera.IsPlaying && !camera.HasFinished) // armed in the constructor
				camera.Start(wakeUp, loop: false);

			// The cover opens only after a sped-up wake-up has finished. An unhurried wake-up that
			// finishes leaves the book closed.
			if (hurried && camera.HasFinished && State is TomeBookState.Closed)
			{
				State = TomeBookState.Opening;
				cover.Start(open, loop: false);
				left.Start(openLeft, loop: false);
				right.Start(openRight, loop: false);
				camera.CrossFade(rest, Settling, loop: false);
				events |= TomeBookEvents.Opening;
			}
		}

		cover.Update(dt);
		left.Update(dt);
		right.Update(dt);
		if (State is TomeBookState.Opening && !cover.IsPlaying)
			State = TomeBookState.Open;

		Riffle.Update(dt);
		if (State is TomeBookState.RiffleForward or TomeBookState.RiffleBackward && Riffle.IsOver)
			State = TomeBookState.Open;

		// The camera is posed before its clock advances, so the view matches the clock as it stood
		// at the start of this step.
		Place();
		camera.Update(dt);
		Candle.Step(dt);
		return events;
	}

	/// <summary>
	///	The camera's world matrix, read off the rig's camera bone.
	/// </summary>
	public Matrix4x4 CameraWorld { get; private set; }

	/// <summary>
	///	The book's view, projection and camera position for an aspect ratio.
	/// </summary>
	public (Matrix4x4 View, Matrix4x4 Projection, Vector3 Position) Camera(float aspect)
	{
		// A zero, negative or non-finite aspect falls back to square instead of yielding an
		// invalid projection.
		float ratio = float.IsFinite(aspect) && aspect > 0f ? aspect : 1f;
		return (
			view,
			Matrix4x4.CreatePerspectiveFieldOfView(FieldOfView, ratio, Near, Far),
			CameraWorld.Translation);
	}

	/// <summary>Where a cursor at <paramref name="mouse"/> lands on the page (<see cref="BookPicking.ToPage"/>).</summary>
	public Microsoft.Xna.Framework.Vector2? ToPage(Microsoft.Xna.Framework.Point mouse, Microsoft.Xna.Framework.Point screen)
	{
		// There is no page to hit while the book is closed or opening, or while the screen has no
		// area.
		if (screen.X <= 0 || screen.Y <= 0 || IsShut) return null;
		(Matrix4x4 view, Matrix4x4 projection, Vector3 position) = Camera(screen.X / (float)screen.Y);
		// System.Numerics uses row vectors, so view comes before projection in the product.
		Vector2? page = BookPicking.ToPage(view * projection, position, new Vector2(mouse.X, mouse.Y), new Vector2(screen.X, screen.Y));
		return page is Vector2 hit ? new Microsoft.Xna.Framework.Vector2(hit.X, hit.Y) : null;
	}

	/// <summary>
	///	Writes the picture: the book shown and room-lit, its camera, its light and candle
	///	colours, and the palettes of its book, its two half pages and its turning sheets.
	/// </summary>
	public void Write(BookPicture picture, float aspect)
	{
		ArgumentNullException.ThrowIfNull(picture);
		(Matrix4x4 view, Matrix4x4 projection, Vector3 position) = Camera(aspect);
		picture.Shown = true;
		picture.Room = true;
		picture.View = ToXna(view);
		picture.Projection = ToXna(projection);
		picture.Camera = ToXna(position);
		picture.Light = ToXna(light);
		float strength = Candle.Strength;
		picture.Ambient = ToXna(Menu.Candle.Ambient * strength);
		picture.Diffuse = ToXna(Menu.Candle.Diffuse * strength);
		picture.Specular = ToXna(Menu.Candle.Specular * strength);

		Palette(book, cover, picture.Book);
		Palette(stack, left, picture.Left);
		Palette(stack, right, picture.Right);

		// Riffle.Count is 0 once the riffle is over and never exceeds TomeRiffle.Sheets.
		picture.SheetCount = Riffle.Count;
		for (int sheet = 0; sheet < picture.SheetCount; sheet++)
			Palette(this.sheet, Riffle[sheet], picture.Sheets[sheet]);
	}

	/// <summary>The whole of a clip, held at its last frame.</summary>
	private static void Hold(AnimationClock clock, AnimationClip clip)
	{
		clock.Start(clip, loop: false);
		// Just past the end, at the clock's own speed.
		clock.Update((clip.Duration + 0.001f) / Math.Max(clock.ClipSpeed, 0.001f));
	}

	/// <summary>
	///	Poses the rig on the camera track and reads the camera's world matrix and view off
	///	its camera bone.
	/// </summary>
	private void Place()
	{
		rig.Skeleton.Sample(camera, poses);
		rig.Skeleton.Place(poses, Matrix4x4.Identity, placed, skinned);
		Matrix4x4 world = Matrix4x4.CreateRotationY(MathF.PI) * placed[cameraBone];
		// When the bone's matrix cannot be inverted, the last good camera and view are kept.
		if (Matrix4x4.Invert(world, out Matrix4x4 inverse))
		{
			CameraWorld = world;
			view = inverse;
		}
	}

	/// <summary>One animated model's bones posed by their clock and written as a skinning palette.</summary>
	private void Palette(AnimatedModel model, AnimationClock posing, Microsoft.Xna.Framework.Matrix[] palette)
	{
		model.Skeleton.Sample(posing, poses);
		model.Skeleton.Place(poses, Matrix4x4.Identity, placed, skinned);
		for (int bone = 0; bone < palette.Length; bone++)
			palette[bone] = bone < model.Skeleton.Bones.Count ? ToXna(skinned[bone]) : Microsoft.Xna.Framework.Matrix.Identity;
	}

	private static Microsoft.Xna.Framework.Vector3 ToXna(Vector3 v) => new(v.X, v.Y, v.Z);

	/// <summary>
	/// Both types store the same sixteen fields in the same row order, so this is a field-for-field
	/// copy.
	/// </summary>
	private static Microsoft.Xna.Framework.Matrix ToXna(Matrix4x4 m) => new(
		m.M11, m.M12, m.M13, m.M14,
		m.M21, m.M22, m.M23, m.M24,
		m.M31, m.M32, m.M33, m.M34,
		m.M41, m.M42, m.M43, m.M44);
}
