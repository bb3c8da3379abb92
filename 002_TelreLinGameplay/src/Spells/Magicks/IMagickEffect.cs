namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>Tracks a <see cref="Magick"/> that originated from a particular <see cref="Entity"/> effect.</summary>
/// <remarks>See <see cref="Entity.SpawnGenerator{T}(int,TelreLin.Gameplay.Spells.FormResolveContext,TelreLin.Gameplay.Entities.Entity,int,float,int)"/>: it used to be a sprite-emit; it is now a factory method — the equivalent hook has moved accordingly.</remarks>
public interface IMagickEffect
{
    /// <summary>
    /// End is the only member, so callers can stop the effect without knowing its concrete type.
    /// </summary>
    void End();
}
