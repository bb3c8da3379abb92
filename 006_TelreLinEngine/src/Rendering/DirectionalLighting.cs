/*
 * Describes a directional light: its direction, diffuse and ambient terms, specular strength and
 * shadow map size.
 */
using Microsoft.Xna.Framework.Graphics;

namespace TelreLin.Engine.Rendering;

using Microsoft.Xna.Framework;

public sealed record DirectionalLighting(Vector3 Direction, Vector3 Diffuse, Vector3 Ambient, float Specular, int ShadowMapSize = 0);
