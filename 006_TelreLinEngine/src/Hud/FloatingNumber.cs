using System.Numerics;

namespace TelreLin.Engine.Hud;

/// <summary>
/// One floating number for this frame — where it is, what it reads and how it should be drawn; the numbers
/// it came from are mutable and per frame, so what this hands out is a copy.
/// </summary>
/// <param name="At">The world position it is drawn at: over the head of the character it is about, followed
/// while a blow's number is still held.</param>
/// <param name="Text">The read — the rounded total; a heal reads "+N".</param>
/// <param name="Colour">The read's colour: <see cref="FloatingNumbers.Damage"/> for a blow, the status's
/// colour (<see cref="FloatingNumbers.Burning"/>, <see cref="FloatingNumbers.Poison"/>,
/// <see cref="FloatingNumbers.Bleeding"/>) for damage taken under one, and <see cref="FloatingNumbers.Heal"/>
/// for a heal.</param>
/// <param name="Scale">The read's scale: <c>0.5 * (1 + min(2, value / 1000))</c>.</param>
/// <param name="Alpha">The read's alpha: <c>1 - (1 - left / life)^5</c>, fading out as its life runs
/// down.</param>
public readonly record struct FloatingNumber(
    Vector3 At,
    string Text,
    Vector4 Colour,
    float Scale,
    float Alpha);
