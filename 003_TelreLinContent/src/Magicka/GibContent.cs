/*
 * Immutable record pairing a gib model reference with its mass and scale.
 */
using TelreLin.Content.Xna;

namespace TelreLin.Content.Magicka;

public sealed record GibContent(ExternalReference Model, float Mass, float Scale);
