namespace TelreLin.Gameplay.Buffs;

/// <summary>While worn, keeps the wearer from dying.</summary>
public sealed record UndyingBuff : Buff
{
    /// <summary>
    /// Adds no fields, so the base Validate covers everything it holds.
    /// </summary>
    public UndyingBuff(float Ttl, BuffVisual Visual = BuffVisual.None, System.Numerics.Vector3 Color = default,
        string Effect = "") : base(Ttl, Visual, Color, Effect) { }
}
