using System.Numerics;
using TelreLin.Engine.Input;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Hud;

/// <summary>One symbol on one way of the wheel, where it is now and how visible it is.</summary>
/// <param name="Element">What the icon stands for.</param>
/// <param name="Offset">Where it sits, <see cref="SpellWheel.Radius"/> from the centre.</param>
/// <param name="Alpha">How visible it is, 0 to 1.</param>
public readonly record struct WheelIcon(Elements Element, Vector2 Offset, float Alpha);

/// <summary>The icons round the edge of the screen that show which element sits in each direction.</summary>
public sealed class SpellWheel
{
    /// <summary>How far an icon is from the centre when a way is lit up.</summary>
    public const float Radius = 64f;
    /// <summary>How long a way takes to light up and to be let go.</summary>
    public const float FadeTime = 0.2f;
    /// <summary>How long the two icons of a way take to meet in the middle once it is fully lit up.</summary>
    public const float SlideTime = 0.2f;

    /// <summary>Each way, the angle it stands for, and the two elements shown for it with their own angles.</summary>
    public static readonly (ControllerDirection Way, float WayAngle,
                            (Elements Element, float Angle) First, (Elements Element, float Angle) Opposite)[] Ways =
    [
        (ControllerDirection.N, 90f, (Elements.Earth, 112.5f), (Elements.Ice, 67.5f)),
        (ControllerDirection.S, 270f, (Elements.Shield, 247.5f), (Elements.Cold, 292.5f)),
        (ControllerDirection.W, 180f, (Elements.Fire, 202.5f), (Elements.Water, 157.5f)),
        (ControllerDirection.E, 0f, (Elements.Lightning, -22.5f), (Elements.Life, 22.5f))
    ];

    /// <summary>How much each way is lit up, 0 to <see cref="FadeTime"/>.</summary>
    private readonly float[] fade = new float[Ways.Length];
    /// <summary>How long since each way came back in, so how far along its two icons are.</summary>
    private readonly float[] moving = new float[Ways.Length];

    /// <summary>True while anything is lit up or still fading.</summary>
    public bool IsShown => fade.Any(f => f > 0f);

    /// <summary>Move the wheel along, <paramref name="dt"/> being the time since the last update in seconds.</summary>
    /// <remarks>
    /// Every way that stops being wanted goes back to fading down, lit up or not.
    /// </remarks>
    public void Update(float dt, ControllerDirection way, bool help)
    {
        for (var i = 0; i < Ways.Length; i++)
        {
            // With help every way is wanted, whatever way is.
            if (help || Ways[i].Way == way)
            {
                // The slide starts over when the way comes back in after
                // having faded out fully.
                moving[i] = fade[i] <= 0f ? 0f : moving[i] + dt;
                // Held at full while wanted, so a way lights at once and only letting go takes
                // FadeTime: alpha drops from 1 to 0 over 0.2 s.
                fade[i] = FadeTime;
            }
            else
            {
                fade[i] = MathF.Max(0f, fade[i] - dt);
                // The slide keeps counting while the way fades, so a way let go mid-slide still
                // finishes it.
                moving[i] += dt;
            }
        }
    }

    /// <summary>One of a way's two icons, slid from the way's own angle towards the icon's.</summary>
    /// <param name="icon">The element and the angle that stands for it.</param>
    /// <param name="way">The angle the icon starts from, the way's own.</param>
    /// <param name="slide">How far along the slide it is, 0 to 1, counted up from when the way came back in.</param>
    /// <param name="alpha">How visible the icon is.</param>
    private static WheelIcon Icon((Elements Element, float Angle) icon, float way,
                                  float slide, float alpha)
    {
        // Eases the angle linearly from the way's to the icon's: at slide 0.5, Earth on the way at
        // 90 sits at 101.25 degrees.
        float angle = MathF.PI / 180f * (way + ((icon.Angle - way) * slide));
        // Degrees counter-clockwise from +x with y flipped: 0 gives (64, 0) and 90 gives (0, -64).
        return new WheelIcon(icon.Element, new Vector2(MathF.Cos(angle), -MathF.Sin(angle)) * Radius, alpha);
    }

    /// <summary>Write what the wheel contains now into <paramref name="into"/>, lit-up ways only.</summary>
    public void Write(List<WheelIcon> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        for (var i = 0; i < Ways.Length; i++)
        {
            // A fully faded way writes nothing.
            if (fade[i] <= 0f)
            {
                continue;
            }
            (_, float wayAngle,
             (Elements Element, float Angle) first, (Elements Element, float Angle) opposite) = Ways[i];

            // The slide reaches 1 at FadeTime after the way comes in. An alpha of 0.5 means the
            // way was let go 0.1 s ago.
            float slide = Math.Clamp(moving[i] / FadeTime, 0f, 1f);
            float alpha = Math.Clamp(fade[i] / FadeTime, 0f, 1f);
            into.Add(Icon(first, wayAngle, slide, alpha));
            into.Add(Icon(opposite, wayAngle, slide, alpha));
        }
    }
}
