using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Cameras;

/// <summary>
/// A pure value that a pure function folds forward;
/// the engine keeps nothing that it could not rebuild from the instance alone,
/// which makes the camera trivially snapshotted and compared.
/// </summary>
public sealed record GameCamera()
{
    /// <summary>
    /// The offset of the camera from the point that it is looking at.
    /// </summary>
    public static readonly Vector3 Offset = new(0f, 144f, 171f);

    /// <summary>
    /// A proper perspective, at a magnification of one.
    /// </summary>
    public static readonly float DefaultFov = MathHelper.ToRadians(5f);

    /// <summary>
    /// Looking down at the ground.
    /// </summary>
    public static readonly Vector3 Direction = Vector3.TransformNormal(Vector3.Forward, Matrix.CreateFromAxisAngle(Vector3.Right, MathHelper.ToRadians(-40f)));


    /// <summary>
    /// The camera has never been moved;
    /// </summary>
    public static GameCamera Initial { get; } = new();

    public const float NearPlane = 105f;
    public const float FarPlane = 500f;
    /// <summary>
    /// How far ahead of the eye, along the way that the camera is looking,
    /// the eye of the beholder lies.
    /// </summary>
    public const float EyeOfTheBeholderDistance = 200f;

    /// <summary>
    /// In world units per second.
    /// </summary>
    private const float LinearSpeed = 100f;

    /// <summary>
    /// The share of the remaining distance that is left once the easing time has passed.
    /// </summary>
    private const float Easing = 0.02f;

    /// <summary>
    /// Phase of the shake that has passed, per second.
    /// </summary>
    private const float ShakeFrequency = 60f;
    /// <summary>
    /// Units of shake displacement per magnitude.
    /// </summary>
    private const float ShakeScale = 0.0333f;

    /// <summary>
    /// The ground that the camera is over.
    /// </summary>
    public Vector3 Ground { get; init; }

    /// <summary>
    /// The point that is being followed,
    /// or moved to.
    /// </summary>
    public Vector3 Target { get; init; }

    /// <summary>
    /// The way that the ground came to be over,
    /// so that an interpolated step can be carried over
    /// rather than coming to a stop at every frame.
    /// </summary>
    public Vector3 Movement { get; init; }

    /// <summary>
    /// Where the camera is at.
    /// </summary>
    public Vector3 Eye { get; init; } = Offset;

    public float Magnification { get; init; } = 1f;
    public float TargetMagnification { get; init; } = 1f;
    /// <summary>
    /// The magnification that a release returns to.
    /// </summary>
    public float DefaultMagnification { get; init; } = 1f;

    public float Time { get; init; } = 1f;

    public CameraBehaviour Behaviour { get; init; }
    public CameraInterpolation Interpolation { get; init; } = CameraInterpolation.Interpolated;
    /// <summary>
    /// An offset added to the followed players,
    /// eased to so that it can change without jolting.
    /// </summary>
    public Vector3 Bias { get; init; }
    public Vector3 TargetBias { get; init; }
    public float BiasTime { get; init; } = 10f;

    /// <summary>
    /// The magnification that is toggled on from a player's camera.
    /// </summary>
    public float PlayerMagnification { get; init; } = 1f;
    public float PlayerMagnificationTime { get; init; }

    /// <summary>
    /// The range within which the magnification follows the players' spread.
    /// </summary>
    public (float Min, float Max)? DynamicMagnification { get; init; }

    public float ShakeMagnitude { get; init; }
    public float ShakeDuration { get; init; }
    public float ShakeTime { get; init; }

    public CameraBox? Box { get; init; }
    public CameraMesh? Mesh { get; init; }

    /// <summary>
    /// The field of view that the current magnification has.
    /// </summary>
    public float Fov => DefaultFov / Magnification;

    /// <summary>
    /// A point ahead of the eye, along the way that the camera is looking.
    /// </summary>
    public Vector3 EyeOfTheBeholder => Eye + Direction * EyeOfTheBeholderDistance;

    /// <summary>
    /// Offset rises at about 40 degrees (144 over 171), close to the tilt of Direction, so the look
    /// passes near the ground point some 224 units ahead, between the planes.
    /// </summary>
    public Matrix View => Matrix.CreateLookAt(Eye, Eye + Direction, Vector3.Up);

    public Matrix Projection(float aspectRatio)
    {
        // Magnification 2 gives 2.5 degrees; at 1/36 or below the field of view reaches 180
        // degrees, which the projection rejects.
        return Matrix.CreatePerspectiveFieldOfView(Fov, aspectRatio, NearPlane, FarPlane);
    }

    public GameCamera Update(float dt, CameraInputs inputs)
    {
        #region Validation
        ArgumentNullException.ThrowIfNull(inputs);
        // Negated so that NaN is rejected too.
        if (!(dt >= 0)) throw new ArgumentOutOfRangeException(nameof(dt), dt, "a frame lasts zero or more seconds");
        #endregion

        (CameraBehaviour behaviour, Vector3 target, float time) = NextTarget(inputs, dt);
        // Frame-rate independent easing: after BiasTime seconds, 2% of the gap to TargetBias
        // remains, however the frames split that time. A BiasTime of zero or less jumps straight
        // to it.
        Vector3 bias = BiasTime > 0 ? Vector3.Lerp(TargetBias, Bias, MathF.Pow(Easing, dt / BiasTime)) : TargetBias;
        float playerMagnification = behaviour == CameraBehaviour.FollowPlayers && PlayerMagnificationTime > 0 ? PlayerMagnification : 1f;

        Vector3 ground;
        float magnification;
        // A zero, negative or NaN time snaps straight onto the target.
        if (!(time > 0))
        {
            ground = target;
            magnification = TargetMagnification;
        }
        else
        {
            ground = Step(target, time, dt);
            // The same easing over time seconds; a held player magnification multiplies the
            // target.
            magnification = MathHelper.Lerp(TargetMagnification * playerMagnification, Magnification, MathF.Pow(Easing, dt / time));
        }

        // Worked out after the easing above, so a new dynamic target is only eased toward from the
        // next frame.
        float targetMagnification;
        if (DynamicMagnification is { } dynamic && behaviour == CameraBehaviour.FollowPlayers)
        {
            // Half the default field of view over the widest player angle puts that player at the
            // edge: a widest angle of 5 degrees gives 0.5. With no players this divides by zero,
            // and the infinite result clamps to Max.
            targetMagnification = Math.Clamp(
                0.5f * DefaultFov / WidestAngle(inputs.LocalPlayers),
                dynamic.Min,
                dynamic.Max
            );
        }
        else targetMagnification = TargetMagnification;

        // Taken before the shake is added, so the shake is not carried into the next step.
        Vector3 movement = ground - Ground;
        Vector3 eye = ground + Offset;
        // No shake on zero-length frames. Its height fades linearly as ShakeTime runs down:
        // magnitude 30, halfway through, lifts by about 0.5 units. Wrapping keeps the sine's
        // argument small as the time grows.
        if (ShakeTime > 0 && dt > float.Epsilon)
        {
            eye.Y += MathF.Sin(MathHelper.WrapAngle(ShakeTime * ShakeFrequency))
                      * ShakeMagnitude
                      * (ShakeTime / ShakeDuration)
                      * ShakeScale;
        }

        return this with
        {
            Behaviour = behaviour,
            Target = target,
            Time = time,
            Bias = bias,
            Ground = ground,
            Movement = movement,
            Eye = eye,
            Magnification = magnification,
            TargetMagnification = targetMagnification,
            PlayerMagnificationTime = PlayerMagnificationTime - dt,
            ShakeTime = ShakeTime - dt,
        };
    }

    /// <summary>
    /// Followed closely after releasing,
    /// so that the camera does not yank once released.
    /// </summary>
    public GameCamera Release(float time, bool releaseBox = true, bool resetMagnification = true)
    {
        // Only the box is released; a mesh still bounds the camera.
        return this with
        {
            Time = time,
            Behaviour = CameraBehaviour.FollowPlayers,
            Interpolation = CameraInterpolation.Interpolated,
            Box = releaseBox ? null : Box,
            TargetMagnification = resetMagnification ? DefaultMagnification : TargetMagnification,
        };
    }

    public GameCamera LockOn(CameraBox box, float time)
    {
        return this with { Box = box, Time = time };
    }

    /// <summary>
    /// Falls back from a point that is moved to, to the entity that it was followed.
    /// </summary>
    public GameCamera Follow()
    {
        // Target is kept; with no followed entity the next update falls back to following players.
        return this with { Behaviour = CameraBehaviour.FollowEntity };
    }

    /// <summary>
    /// Moved to a point,
    /// which stops following an entity.
    /// </summary>
    public GameCamera MoveTo(Vector3 target, float time)
    {
        return this with { Behaviour = CameraBehaviour.MoveToTarget, Target = target, Time = time };
    }

    /// <summary>
    /// Right over a point,
    /// without snapping it.
    /// </summary>
    public GameCamera At(Vector3 position)
    {
        return this with { Ground = position, Target = position };
    }

    /// <summary>
    /// Over a point;
    /// when <paramref name="snap"/> the point is snapped within the box or mesh.
    /// </summary>
    public GameCamera Place(Vector3 position, bool snap)
    {
        // Target is left as it was, so a later update may move back toward it.
        return this with { Ground = snap ? Snap(position) : position };
    }

    public GameCamera Shake(float magnitude, float time)
    {
        // Replaces any running shake rather than adding to it. A time of zero never shakes, so
        // ShakeDuration is never divided by when zero.
        return this with { ShakeMagnitude = magnitude, ShakeDuration = time, ShakeTime = time };
    }

    public GameCamera WithBias(Vector3 bias, float time)
    {
        return this with { TargetBias = bias, BiasTime = time };
    }

    /// <summary>
    /// Toggles a magnification on from a player's camera;
    /// it is held for the given time.
    /// </summary>
    public GameCamera WithPlayerMagnification(float magnification, float time)
    {
        return this with { PlayerMagnification = magnification, PlayerMagnificationTime = time };
    }

    public GameCamera WithDynamicMagnification(float min, float max)
    {
        RequirePositive(min, nameof(min));
        RequirePositive(max, nameof(max));
        if (min > max)
            throw new ArgumentOutOfRangeException(nameof(min), min, $"the smallest magnification is above the largest ({max})");
        return this with { DynamicMagnification = (min, max) };
    }

    /// <summary>
    /// The target follows the new default when it has been at the old one.
    /// </summary>
    public GameCamera WithDefaultMagnification(float value)
    {
        RequirePositive(value, nameof(value));
        return this with
        {
            DefaultMagnification = value,
            TargetMagnification = MathF.Abs(TargetMagnification - DefaultMagnification) < 0.0001f
                ? value : TargetMagnification,
        };
    }

    private static void RequirePositive(float magnification, string name)
    {
        // NaN fails IsFinite, so it is rejected along with zero and negatives.
        if (magnification <= 0 || !float.IsFinite(magnification))
            throw new ArgumentOutOfRangeException(name, magnification, "a magnification is positive and finite");
    }

    private (CameraBehaviour Behaviour, Vector3 Target, float Time) NextTarget(CameraInputs inputs, float dt)
    {
        // FollowPlayers eases Time toward one: from 0.2 with dt 0.5 it becomes 0.6. With no
        // players it holds over the ground. MoveToTarget keeps its point unsnapped.
        return Behaviour switch
        {
            // Arriving is eased in, rather than arriving in an instant:
            // the camera starts where that it was,
            // so an immediate arrival would jump the distance to the arrival.
            CameraBehaviour.FollowPlayers => (Behaviour, Snap(inputs.Players is { } players ? players + Bias : Ground), Time + (1f - Time) * dt),

            // Falls back to the point if the entity has gone,
            // so that the camera stays over somewhere rather than jumping wildly.
            CameraBehaviour.FollowEntity => inputs is { Followed: { } followed }
                ? (Behaviour, Snap(followed), Time)
                : (CameraBehaviour.FollowPlayers, Target, Time),

            _ => (Behaviour, Target, Time),
        };
    }

    /// <summary>
    /// One step towards the target, at the speed that the interpolation dictates.
    /// </summary>
    private Vector3 Step(Vector3 target, float time, float dt)
    {
        Vector3 distance = target - Ground;

        // A constant speed, whatever the distance;
        // the result is capped at the target.
        if (Interpolation == CameraInterpolation.Linear)
        {
            // The speed is LinearSpeed over time: with time 2, 50 units per second. A zero
            // distance also lands on the target, so the length is never divided by zero.
            float step = LinearSpeed * dt / time;
            return !(step < distance.Length()) ? target : Ground + distance * (step / distance.Length());
        }

        // A zero-length frame holds still; Movement is divided by dt just below.
        if (dt <= float.Epsilon) return Ground;

        // Where it was going before it had to turn to this consideration,
        // held and added to.
        Vector3 carried = Movement / dt;
        // Half the velocity carried from the last frame, plus the velocity that would close the
        // gap in half the time. From rest, with 10 units left, time 1 and dt 0.1, the step is 2
        // units.
        Vector3 next = (carried + distance * (2f / time) - carried * 0.5f) * dt;
        // A step longer than the gap lands exactly on the target instead of passing it.
        return next.LengthSquared() > distance.LengthSquared() ? target : Ground + next;
    }

    /// <summary>
    /// The angle from the direction of the camera of the player that is furthest to the side;
    /// zero with none, which leaves the dynamic magnification at its largest.
    /// </summary>
    private float WidestAngle(IReadOnlyList<Vector3> players)
    {
        float widest = 0f;
        foreach (Vector3 player in players)
        {
            Vector3 direction = Vector3.Normalize(player - Eye);
            float angle = MathF.Acos(Math.Clamp(Vector3.Dot(Direction, direction), -1f, 1f));
            if (angle >= widest) widest = angle;
        }
        return widest;
    }

    private Vector3 Snap(Vector3 position)
    {
        // A box takes precedence over the mesh; with neither, the position is kept.
        return Box?.ClosestPoint(position) ?? Mesh?.ClosestPoint(position) ?? position;
    }
}
