using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// The engine's view of an effect's parameters: whether a name is declared, and writing a value to
/// it by name. The materials and the global binding write through this, so they never touch FNA's
/// <see cref="Effect"/> themselves; <see cref="FnaEffectParameters"/> is the FNA side.
/// </summary>
public interface IEffectParameters
{
    /// <summary>Whether the effect declares a parameter of this name.</summary>
    bool Contains(string name);

    /// <summary>Writes a matrix to the named parameter.</summary>
    void SetValue(string name, Matrix value);

    /// <summary>Writes a three-component vector to the named parameter.</summary>
    void SetValue(string name, Vector3 value);

    /// <summary>Writes a scalar to the named parameter.</summary>
    void SetValue(string name, float value);

    /// <summary>Writes a flag to the named parameter.</summary>
    void SetValue(string name, bool value);

    /// <summary>Writes a two-component vector to the named parameter.</summary>
    void SetValue(string name, Vector2 value);

    /// <summary>Writes a four-component vector to the named parameter.</summary>
    void SetValue(string name, Vector4 value);

    /// <summary>Binds a texture to the named sampler parameter.</summary>
    void SetValue(string name, Texture value);
}
