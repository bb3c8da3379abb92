using Microsoft.Xna.Framework.Graphics;

namespace TelreLin.Engine.Rendering;

/// <summary>A rendered sun shadow map and the view that filters it.</summary>
internal sealed record SunShadow(Texture2D? Map, SunShadowView View);
