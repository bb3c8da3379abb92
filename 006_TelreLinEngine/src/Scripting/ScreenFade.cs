/*
 * Holds one screen fade request: direction, four-component colour, duration and override flag.
 */
using System.Numerics;

namespace TelreLin.Engine.Scripting;

public sealed record ScreenFade(bool In, Vector4 Color, float Time, bool Override);
