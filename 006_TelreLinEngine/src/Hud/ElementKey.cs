using TelreLin.Gameplay.Spells;

namespace TelreLin.Engine.Hud;

/// <summary>
/// One element key for this frame — the state this came from is mutable and per frame, so what this
/// hands out is a copy.
/// </summary>
/// <param name="Element">The element this element key is for.</param>
/// <param name="Label">The element key's glyph: the control it casts the element with — a mouse button or a
/// key's letter (or digit).</param>
/// <param name="X">Where the key sits along the bar.</param>
/// <param name="Row">Which of the bar's rows it sits on.</param>
/// <param name="Saturation">How much of the key's colour shows: 1 is full; it falls while the element is
/// disabled and is held at half at most while the key is pushed in.</param>
/// <param name="Intensity">How bright the key is: 1 plain; past 1 while it flashes after a press.</param>
public readonly record struct ElementKey(
    Elements Element,
    string Label,
    float X,
    int Row,
    float Saturation,
    float Intensity);
