using System;

namespace TelreLin.Engine.Hud;

/// <summary>
/// <c>BossBar.cs</c>. The health bar shown across the top of the screen for a boss.
/// </summary>
/// <remarks>
/// Its level is smoothed, so it fades in over a couple of seconds rather than snapping, and it fades out the same way.
/// </remarks>
public sealed class BossBar
{
    /// <summary>
    /// The level a second the bar takes to appear or to fade.
    /// </summary>
    public const float FadeSpeed = 0.5f;

    /// <summary>
    /// The share, as a fraction a second, the bar catches up with the pools it reads.
    /// </summary>
    public const float FillSpeed = 10;

    /// <summary>
    /// The bar's level, 0 to 1 — what the colour fades by.
    /// </summary>
    public float Alpha { get; private set; }

    /// <summary>
    /// What is drawn of the share, 0 to 1 — how full the bar is.
    /// </summary>
    public float Shown { get; private set; }

    /// <summary>
    /// True while the bar is shown at all.
    /// </summary>
    public bool IsShown => Alpha > 0;

    /// <summary>
    /// Updates the bar's pools and fades.
    /// </summary>
    /// <param name="dt">The seconds since the last.</param>
    /// <param name="running">Whether a boss fight runs.</param>
    /// <param name="share">The share of the boss's pools that is left, or 0.</param>
    public void Update(float dt, bool running, float share)
    {
        bool ended = !running || share <= 0;
        // A fight stopped while the boss's pools are left snaps the bar off. Only an emptied share
        // fades it out.
        if (ended && Alpha <= 0 || !running && share > 0)
        {
            Alpha = 0;
            Shown = 0;
            return;
        }
        // At 0.5 a second, a full fade in or out takes 2 seconds.
        Alpha = ended ? MathF.Max(0, Alpha - FadeSpeed * dt) : MathF.Min(1, Alpha + FadeSpeed * dt);
        // The share is followed once fully faded in, and while fading out.
        if (Alpha > .99f | ended)
            Shown += (Math.Clamp(share, 0, 1) - Shown) * MathF.Min(1, FillSpeed * dt);
    }
}
