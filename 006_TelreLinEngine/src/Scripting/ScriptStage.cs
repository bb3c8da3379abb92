using TelreLin.Engine.Cameras;
using TelreLin.Gameplay.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// The adventure's requests to its host. Produced by the scope (cutscenes, the UI), read by
/// whoever plays; the queue is the stage boundary. Per-match state.
/// </summary>
public sealed class ScriptStage
{
    /// <summary>
    /// Input stays limited briefly past the reason's end: cutscene and pause
    /// exits do not hand control back on the first frame.
    /// </summary>
    public const float UnlockDelay = 0.1f;

    readonly Queue<ScriptRequest> requests = [];
    /// <summary>
    /// Lockers are compared by reference, so two lockers that are equal by value still hold
    /// separate locks, and adding the same locker twice counts once.
    /// </summary>
    readonly HashSet<object> locks = new(ReferenceEqualityComparer.Instance);
    float unlockDelay;
    GameCamera camera = GameCamera.Initial;

    public GameCamera Camera
    {
        get => camera;
        set => camera = value ?? throw new ArgumentNullException(nameof(value));
    }

    public bool IsUiEnabled { get; internal set; } = true;
    public ScreenFade? Fade { get; internal set; }
    public SceneTransition? Transition { get; internal set; }
    public Entity? Followed { get; internal set; }

    /// <summary>
    /// The cutscene's camera effect set.
    /// </summary>
    public IReadOnlySet<string> CameraEffects => cameraEffects;

    internal void AddCameraEffect(string effect) => cameraEffects.Add(effect);

    // The empty mode removes every effect
    internal void RemoveCameraEffect(string effect)
    {
        // An empty name clears every effect rather than removing a single one.
        if (effect.Length == 0) cameraEffects.Clear();
        else cameraEffects.Remove(effect);
    }
    readonly HashSet<string> cameraEffects = [];

    /// <summary>
    /// Cutscene skip state, shared by the trigger, the scope's countdown/flag, and the UI.
    /// </summary>
    public int CutsceneSkipTrigger { get; internal set; }
    public bool CutsceneSkipsBarMove { get; internal set; }
    public bool IsCutsceneSkipped { get; internal set; }
    public bool ShowsSkipTip { get; internal set; }

    /// <summary>
    /// Input stays limited while any locker holds it or the unlock delay is still running.
    /// </summary>
    public bool IsInputLimited => locks.Count > 0 || unlockDelay > 0f;

    public void LimitInput(object locker)
    {
        ArgumentNullException.ThrowIfNull(locker);
        locks.Add(locker);
        // Every lock, even a repeated one, restarts the delay.
        unlockDelay = UnlockDelay;
    }

    public void UnlimitInput(object locker)
    {
        ArgumentNullException.ThrowIfNull(locker);
        // Only removing a locker that was held restarts the delay; unknown lockers change nothing.
        if (locks.Remove(locker)) unlockDelay = UnlockDelay;
    }

    public void Request(ScriptRequest request)
    {
        requests.Enqueue(request ?? throw new ArgumentNullException(nameof(request)));
        // Handlers run after the request is queued, so it is still returned by the next
        // TakeRequests.
        Requested?.Invoke(request);
    }

    public event Action<ScriptRequest>? Requested;

    public IReadOnlyList<ScriptRequest> TakeRequests()
    {
        // The requests are copied before the queue is cleared, in the order they were made, so
        // later requests never show up in the returned list.
        var taken = requests.ToArray();
        requests.Clear();
        return taken;
    }

    /// <summary>
    /// The delay is clamped at zero. For example, 0.1 seconds at dt 0.016 runs out on the seventh
    /// update.
    /// </summary>
    internal void Update(float dt) => unlockDelay = MathF.Max(0f, unlockDelay - dt);

    public void Reset()
    {
        Fade = null;
        Transition = null;
        IsUiEnabled = true;
        CutsceneSkipTrigger = 0;
        CutsceneSkipsBarMove = false;
        IsCutsceneSkipped = false;
        ShowsSkipTip = false;
        // With the locks and the delay both cleared, input is free again immediately.
        locks.Clear();
        cameraEffects.Clear();
        Followed = null;
        unlockDelay = 0f;
        requests.Clear();
        // This goes through the setter, so a null camera throws.
        Camera = Camera.Release(0.001f, true, true);
    }
}
