/*
 * Pairs an external effect reference with its named parameter values.
 */
namespace TelreLin.Content.Xna;

public sealed record EffectMaterialContent(
    ExternalReference Effect,
    IReadOnlyDictionary<string, object> Parameters);
