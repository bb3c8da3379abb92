/*
 * A named transform with a radius, as loaded content.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

public sealed record LocatorContent(string Name, Matrix Transform, float Radius);
