using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content;
using TelreLin.Content.Effects;
using TelreLin.Content.Xna;
using TelreLin.Content.XnAnimation;
using TelreLin.Engine.Screen;
using TelreLin.Engine.Threading;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// One frame of a bubble: its model, its bone palette, its placement, its brightness
/// and three noise offsets.
/// </summary>
public sealed record BubblePicture(string Asset, Matrix[] Bones, Vector3 Position, Vector3 Facing,
    float Brightness, Vector2 Noise0, Vector2 Noise1, Vector2 Noise2);
