/*
 * Holds compiled effect bytecode as a raw byte array.
 */
namespace TelreLin.Content.Xna;

public sealed record EffectContent(byte[] Bytecode);
