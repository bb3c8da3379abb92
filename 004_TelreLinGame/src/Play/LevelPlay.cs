using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Xna;
using TelreLin.Content.Localization;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Audio;
using TelreLin.Engine.Cameras;
using TelreLin.Engine.Characters;
using TelreLin.Engine.Dialogs;
using TelreLin.Engine.Hud;
using TelreLin.Engine.Input;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Screen;
using TelreLin.Engine.Scripting;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace TelreLin.Game.Play
{
    /// <summary>One level: the scripts, the world they produce, the camera and the characters.</summary>
    public sealed partial class LevelPlay : IDisposable
    {
        /// <summary>
        /// The stage fade last acted on. It is compared by reference, so each new fade object
        /// starts one transition, even when its values match the previous one.
        /// </summary>
        private ScreenFade fade;
        private SceneTransition transition;
        /// <summary>
        /// `overridden` is set by a script fade that overrides, and keeps a held `in` from playing
        /// until the next `out`. `starting` lasts from Start until the first StepCover.
        /// </summary>
        private bool overridden, starting;
        /// <summary>
        /// An `in` transition held back for one frame, so that a fade arriving on the next frame
        /// can still override it.
        /// </summary>
        private SceneTransition pendingIn;
        /// <summary>
        /// Seconds of the opening reveal, also replayed after a checkpoint restart.
        /// </summary>
        public const float FadeIn = 0.5f;

        /// <summary>The wizard body.</summary>
        public const string WizardAsset = "data/characters/wizard";

        /// <summary>Builds a level to play from the game's content, with the wizard as the avatar.</summary>
        public static LevelPlay Open(LevelDefinition definition, ContentFileSystem files, ContentLoader loader,
            string language = "eng")
        {
            var templates = new TemplateLibrary(loader);
            var bestiary = new ContentBestiary(templates);
            var services = new LevelServices(bestiary, new ContentScriptAssets(templates), ScriptRegistry.Engine(),
                null, false, 0);
            // A game without the wizard body cannot be played, so this throws instead of returning
            // a level.
            var wizard = bestiary.Find(WizardAsset)
                ?? throw new InvalidDataException("the game has no " + WizardAsset);
            return new LevelPlay(definition, new ContentLevel(files, loader), services, wizard, templates.LookOf,
                GibShapes(loader), AnimatedModels.Loader(loader, SpellVisuals.ModelAssets),
                LevelDialogs.Load(files, loader, definition, language));
        }

        /// <summary>The bounding sphere of each gib model, read once per asset; <see langword="null"/> where there is none.</summary>
        public static Func<string, (System.Numerics.Vector3, float)?> GibShapes(ContentLoader loader)
        {
            ArgumentNullException.ThrowIfNull(loader);
            // Case-insensitive, and null results are cached too, so a missing or unreadable asset
            // is read only once.
            var known = new Dictionary<string, (System.Numerics.Vector3, float)?>(StringComparer.OrdinalIgnoreCase);
            return asset =>
            {
                if (known.TryGetValue(asset, out var shape)) return shape;
                shape = null;
                try
                {
                    // Checking that the file exists first turns an absent asset into a null result
                    // rather than a caught exception.
                    if (loader.Files.Exists(asset + ".xnb") && loader.Load(asset).Root is ModelContent model
                        && model.Meshes is { Count: > 0 } meshes)
                    {
                        // Aggregate has no seed, which holds because the pattern above guarantees
                        // at least one mesh.
                        BoundingSphere bounds = meshes.Select(m => m.Bounds).Aggregate(BoundingSphere.CreateMerged);
                        // A sphere of zero radius counts as no shape.
                        shape = bounds.Radius > 0
                            ? (new System.Numerics.Vector3(bounds.Center.X, bounds.Center.Y, bounds.Center.Z), bounds.Radius)
                            : null;
                    }
                }
                catch (Exception e) when (e is InvalidDataException or IOException or NotSupportedException
                    or FormatException or ArgumentException)
                {
                    // Only these read failures are swallowed. Any other exception propagates, and
                    // nothing is cached for that asset.
                    shape = null;
                }
                known[asset] = shape;
                return shape;
            };
        }

        public EffectChannel Channel { get; } = new EffectChannel();
        public ScreenTransitions Transitions { get; } = new();

        /// <param name="services">Everything scripts need.</param>
        public LevelPlay(LevelDefinition definition, ILevelContent content,
            LevelServices services, (CharacterTemplate Template, CharacterAnimations Animations) wizard,
            Func<object, ModelLook> looks = null, Func<string, (System.Numerics.Vector3, float)?> gibShapes = null,
            Func<string, AnimatedModel> spellModels = null, LevelDialogs dialogs = null)
        {
            ArgumentNullException.ThrowIfNull(definition);
            // Without a look source, every lookup yields null.
            Looks = looks ?? (_ => null);
            Session = new GameSession(GameType.SinglePlayer);
            World = new GameWorld(session: Session);
            Player = Session.AddPlayer();
            Player.Avatar = new Character(wizard.Template, World.Physics, new System.Numerics.Vector3(0, 50, 0),
                animations: wizard.Animations)
            { IsPlayer = true, Player = Player, UniqueId = ScriptScene.AvatarId(Player.Id) };
            // Order matters: the level needs the world and avatar, the effects need the level, the
            // spells need the effects, and dialogs and HUD hook into the stage and the world's
            // entities.
            Level = new PlayedLevel(definition, content, World, services);
            Effects = new EffectDirector(World, Level, Channel, gibShapes ?? (_ => null));
            Spells = new SpellVisuals(World, Effects, spellModels, Looks);
            SetUpDialogs(dialogs);
            SetUpHud();
        }

        public EffectDirector Effects { get; }
        public SpellVisuals Spells { get; }
        public GameSession Session { get; }
        /// <summary>
        /// Requests that the dialogs, the sound and the title cards and flashes did not take, left for the
        /// caller. Nothing here clears them.
        /// </summary>
        public List<ScriptRequest> Requests { get; } = new();

        /// <summary>The camera mesh of each scene, keyed by the scene.</summary>
        readonly Dictionary<int, CameraMesh> meshes = new();
        /// <summary>
        /// -1 means no scene has been applied yet. Setting it back to -1 makes StepCamera reapply
        /// the mesh and magnification and snap again.
        /// </summary>
        int meshScene = -1;
        public Func<object, ModelLook> Looks { get; }
        /// <summary>The hashes of the level and of its dialogs: a checkpoint saved for other files is not resumed.</summary>
        public (string Level, string Dialogs) Hashes { get; set; } = ("", "");
        public GameWorld World { get; }
        public Player Player { get; }

        /// <summary>Where the next frame's keyboard and mouse input goes.</summary>
        public KeyboardMouseControl Controls { get; private set; } = new(new ControlBindings());
        public GamePadControl Pad { get; } = new();
        public PadBindings PadBindings { get; } = new();
        public PlayedLevel Level { get; }
        public GameCamera Camera => Level.Level.Stage.Camera;
        public LevelScene Scene => Level.Current;

        /// <summary>The transition being played this frame, for <see cref="GuiPictures.Cover"/>.</summary>
        public ScreenCover Cover
        {
            get
            {
                TransitionPicture picture = Transitions.Picture;
                // No transition gives the default cover. Otherwise the colour is opaque and Amount
                // carries the blend.
                return picture.Kind == TransitionKind.None ? default
                    : new ScreenCover(new System.Numerics.Vector4(picture.Colour, 1), picture.Amount);
            }
        }

        /// <summary>Rewinds to the checkpoint.</summary>
        /// <remarks>See <see cref="PlayedLevel.RestartAtCheckpoint"/>.</remarks>
        public bool RestartAtCheckpoint()
        {
            if (!Level.RestartAtCheckpoint()) return false;
            // A restart drops any held `in` and any script override, then replays the opening fade
            // from black.
            pendingIn = null;
            overridden = false;
            Transitions.End(TransitionKind.Alpha, System.Numerics.Vector3.Zero, FadeIn);
            return true;
        }

        /// <summary>The checkpoint to resume from when the level starts, and whether the level takes it over.</summary>
        public (SavedCheckpoint Checkpoint, bool Owns)? Resume { get; set; }
        public SavedCheckpoint SaveCheckpoint()
        {
            LevelCheckpoint checkpoint = Level.Checkpoint;
            // Null until the level has a checkpoint. The hashes stamped here let Start refuse it
            // later for other files.
            return checkpoint == null ? null
                : SavedCheckpoint.From(checkpoint, Hashes.Level, Hashes.Dialogs, Level.Services.Assets,
                    Level.Game);
        }

        /// <summary>Starts the level, under the opening cover, and resumes the checkpoint where it fits.</summary>
        public void Start()
        {
            Level.Start();
            // Whatever transitions existed before are dropped, so the opening fade always runs
            // from a clean state.
            Transitions.Clear();
            Transitions.End(TransitionKind.Alpha, System.Numerics.Vector3.Zero, FadeIn);
            // Until the first StepCover, a non-overriding fade set during start or resume cannot
            // replace the opening fade.
            starting = true;
            if (Resume is { } resumed)
            {
                bool fits = resumed.Checkpoint.LevelHash == Hashes.Level
                    && resumed.Checkpoint.DialogHash == Hashes.Dialogs;
                // Level.Resume runs only when both hashes match.
                if (!fits || !Level.Resume(resumed.Checkpoint, resumed.Owns))
                {
                    Console.Error.WriteLine("TelreLin: the slot's checkpoint was passed over ("
                        + (fits ? "it does not fit the level's scripts" : "of other files") + ")");
                }
            }
            // A zero-length step for effects, spells and a snapped camera, so the first drawn
            // frame already shows a settled state.
            Effects.Update();
            Spells.Update(0);
            StepCamera(0, true);
        }

        /// <summary>Builds the keyboard and mouse scheme from the slot's bindings.</summary>
        public void Bind(ControlBindings bindings) => Controls = new KeyboardMouseControl(bindings);

        /// <param name="dt">The frame's time in seconds.</param>
        /// <param name="screen">The window's size, which the mouse-to-world transform needs.</param>
        public void Tick(float dt, ControlFrame? input = null, Point screen = default,
            PadFrame? pad = null)
        {
            // This does not consume the press: the same frame's input still reaches Talk and the
            // controls.
            CloseDialogHint(input, pad);
            if (Talk(input, pad))
            {
                // The dialogue consumes the keys, and the avatar does not keep going on
                // whatever was queued.
                var avatar = Player.Avatar;
                if (avatar != null && !avatar.IsDead) ControlTargets.LetGo(avatar);
                Controls.Reset();
                Pad.Reset();
            }
            else if (pad is { } gamePad && Scene?.Scripts is { } padScripts)
            {
                Pad.Update(gamePad, Player, padScripts);
            }
            else if (input is { } frame && Scene?.Scripts is { } scripts
                && Player.Avatar is { } padded && screen.X > 0 && screen.Y > 0)
            {
                Controls.Update(frame, Player, scripts, Cursor(Camera, frame.Mouse.X, frame.Mouse.Y, screen,
                    padded.Position.Y), dt);
            }
            Level.Tick(dt);
            bool sceneReplaced = false;
            foreach (ScriptRequest request in Level.TakeRequests())
            {
                // A scene change rebuilds the scripts and the world, so the requests asked
                // earlier in the frame refer to structures that no longer exist.
                sceneReplaced |= request is SceneChangedRequest;
                // The dialogs get the first chance at each request, the sound the second and the
                // title cards and flashes the third. The rest go to Requests.
                if (!Take(request) && !TakeSound(request) && !TakeScreen(request)) Requests.Add(request);
            }
            if (sceneReplaced)
            {
                Controls.Reset();
                Pad.Reset();
                Effects.Clear();
                Spells.Clear();
                // Forces the camera to reapply the new scene's mesh, even if the new scene has the
                // same key.
                meshScene = -1;
            }
            // These steps run after the requests, so a replaced scene shows the same frame. The
            // camera runs late so it sees where the avatars ended up, and sound follows it.
            Effects.Update();
            Spells.Update(dt);
            StepCutscene(dt, input, pad);
            StepDialogs(dt);
            StepPrompt(dt, input, pad.HasValue);
            StepHud(dt, pad.HasValue);
            StepTutorial(dt);
            StepCamera(dt, false);
            StepSound(dt);
            StepCover(dt);
        }

        /// <summary>One frame of camera: the subjects, the focus and the mesh.</summary>
        void StepCamera(float dt, bool snap)
        {
            ScriptStage stage = Level.Level.Stage;
            LevelScene scene = Scene;
            if (scene is not null && scene.Key != meshScene)
            {
                meshScene = scene.Key;
                // A new scene brings its own mesh and magnification, and the camera snaps to it.
                stage.Camera = (stage.Camera with { Mesh = Mesh(scene) })
                    .WithDefaultMagnification(scene.Definition.Settings?.Magnify is { } magnify and > 0
                        and < float.PositiveInfinity ? magnify : 1f);
                snap = true;
            }
            // Only avatars still managed by the world are followed.
            var subjects = Session.Players.Where(p => p.Playing && p.Avatar is { } a && !a.IsDead
                && a.Manager != null)
                .Select(p => Subject(p.Avatar)).ToArray();
            Vector3? followed = stage.Followed is { } watched
                && watched.Manager != null ? ToXna(watched.Position) : null;
            var inputs = CameraInputs.None with
            {
                Players = CameraFocus.Players(subjects, [], stage.Camera.Ground, []),
                Followed = followed,
                LocalPlayers = subjects.Select(p => p.Position).ToArray()
            };
            // Only FixedFollow jumps straight to the players' point. Other behaviours ease there
            // through Update.
            if (snap && inputs.Players is { } point
                && stage.Camera.Behaviour == CameraBehaviour.FixedFollow) stage.Camera = stage.Camera.At(point);
            stage.Camera = stage.Camera.Update(dt, inputs);
        }

        /// <summary>The scene's camera mesh, built the first time its scene is the one playing.</summary>
        /// <remarks>
        /// A scene without a camera mesh, or with one that does not read, is cached as a null, so a
        /// failing read is not retried each frame.
        /// </remarks>
        CameraMesh Mesh(LevelScene scene)
        {
            // Null results are cached as well, per the remarks.
            if (!meshes.TryGetValue(scene.Key, out var mesh))
            {
                try
                {
                    CollisionMeshContent world = scene.Model?.CameraMesh;
                    mesh = world is null ? null : new CameraMesh(world);
                }
                catch (InvalidDataException) { mesh = null; }
                meshes[scene.Key] = mesh;
            }
            return mesh;
        }

        /// <summary>The avatar's position, and its ground height while it touches the ground.</summary>
        static CameraSubject Subject(Character avatar)
        {
            var position = ToXna(avatar.Position);
            // Ground height is null while the avatar is off the ground.
            return new CameraSubject(position,
                avatar.Body.IsTouchingGround ? avatar.Position.Y + avatar.Body.HeightOffset : null);
        }

        void StepCover(float dt)
        {
            ScriptStage stage = Level.Level.Stage;
            if (!ReferenceEquals(stage.Fade, fade))
            {
                fade = stage.Fade;
                // While the level starts, a fade that does not override the opening cover is left out.
                if (!starting || fade is not { Override: false })
                {
                    if (fade is { } fading)
                    {
                        var overlay = new System.Numerics.Vector3(fading.Color.X, fading.Color.Y, fading.Color.Z);
                        if (fading.In) Transitions.Begin(TransitionKind.Alpha, overlay, fading.Time);
                        else Transitions.End(TransitionKind.Alpha, overlay, fading.Time);
                        // The override stays set until an `out` transition or a restart clears it.
                        overridden |= fading.Override;
                    }
                }
            }
            starting = false;
            // The `in` held last frame plays now, unless this frame's fade, handled just above,
            // overrode it.
            if (pendingIn is { } fadingIn && !overridden)
                Transitions.End(Kind(fadingIn.Kind), System.Numerics.Vector3.Zero, fadingIn.Time);
            // A held `in` is played at most once, or dropped.
            pendingIn = null;
            if (!ReferenceEquals(stage.Transition, transition))
            {
                transition = stage.Transition;
                if (transition is { Kind: not ScriptTransition.None } next)
                {
                    if (next.Out)
                    {
                        overridden = false;
                        Transitions.Begin(Kind(next.Kind), System.Numerics.Vector3.Zero, next.Time);
                    }
                    // An `in` is played on the next frame, unless a script's fade overrides it.
                    else pendingIn = next;
                }
            }
            Transitions.Step(dt);
        }

        /// <summary>
        /// Every kind other than Blur plays as an alpha fade.
        /// </summary>
        static TransitionKind Kind(ScriptTransition kind) => kind == ScriptTransition.Blur
            ? TransitionKind.Blur : TransitionKind.Alpha;

        static Vector3 ToXna(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

        /// <summary>The world on the camera plane that the cursor's ray runs through, at the avatar's height.</summary>
        public static CursorPick Cursor(GameCamera camera, int x, int y, Point screen, float height)
        {
            ArgumentNullException.ThrowIfNull(camera);
            // A zero-height window gives an aspect of 1 instead of dividing by zero.
            float aspect = screen.Y > 0 ? (float)screen.X / screen.Y : 1;
            Matrix viewProjection = Matrix.Invert(camera.View * camera.Projection(aspect));
            // Screen to clip space: x runs from -1 at the left to 1 at the right, and y is flipped
            // because screen y grows downward. z = 1 is the far plane. For example, (640, 360) in
            // a 1280×720 window gives (0, 0). Max(…, 1) guards a zero size.
            Vector4 far = Vector4.Transform(new Vector4(
                -1 + 2f * x / Math.Max(screen.X, 1), 1 - 2f * y / Math.Max(screen.Y, 1), 1, 1), viewProjection);
            // The perspective divide.
            var picked = new Vector3(far.X, far.Y, far.Z) / far.W;
            var pointed = new Ray(camera.Eye, picked - camera.Eye);
            // This plane is y = height. A ray that is parallel to it or points away gives a NaN
            // point.
            Vector3 onPlane = pointed.Intersects(new Plane(Vector3.Up, -height)) is { } distance
                ? pointed.Position + pointed.Direction * distance : new Vector3(float.NaN);
            var eye = new System.Numerics.Vector3(camera.Eye.X, camera.Eye.Y, camera.Eye.Z);
            return new CursorPick(new Segment(eye, new System.Numerics.Vector3(picked.X, picked.Y, picked.Z) - eye),
                new System.Numerics.Vector3(onPlane.X, onPlane.Y, onPlane.Z));
        }

        public void Dispose()
        {
            // Effects and spells are disposed before the world they use, and the level ends before
            // the world is disposed.
            Spells.Dispose();
            Effects.Dispose();
            DisposeSound();
            DisposeHud();
            Level.End();
            World.Dispose();
        }
    }
}
