using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// Every parameter the shield program reads in one draw: the form and its matrix, its colour and fade, the three noise
/// offsets, the ripples pushed at it, and the direction, minimum dot and texture scale it is drawn with.
/// </summary>
public sealed record ShieldPicture(ShieldForm Form, Matrix World, Vector3 Colour, float Fade, Vector2 Noise0, Vector2 Noise1, Vector2 Noise2, Vector4[] Ripples, float MinDot, Vector3 Direction, float TextureScale);
