using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// Adapts FNA's <see cref="Effect"/> to the engine's shader-agnostic
/// <see cref="IEffectParameters"/> surface.  All FNA specific code in one place.
/// </summary>
public sealed class FnaEffectParameters : IEffectParameters
{
    private Effect effect;

    // Binding names the same parameter once per mesh part, and an effect's set is short.
    // Resolving the name therefore on every write just searches the same small collection again!
    private readonly Dictionary<string, EffectParameter> found;

    public FnaEffectParameters(Effect effect)
    {
        this.effect = effect;
        // Keys are ordinal, so names that differ only in case are cached and looked up separately.
        found = new Dictionary<string, EffectParameter>(StringComparer.Ordinal);
    }

    public bool Contains(string name) => Find(name) is not null;

    public void SetValue(string name, Matrix value) => Required(name).SetValue(value);
    public void SetValue(string name, Vector3 value) => Required(name).SetValue(value);
    public void SetValue(string name, float value) => Required(name).SetValue(value);
    public void SetValue(string name, bool value) => Required(name).SetValue(value);
    public void SetValue(string name, Vector2 value) => Required(name).SetValue(value);
    public void SetValue(string name, Vector4 value) => Required(name).SetValue(value);
    public void SetValue(string name, Texture value) => Required(name).SetValue(value);

    /// <summary>
    /// Looks a parameter up, with memory, which can come back null.  Null is a value that has to be
    /// remembered as well as a parameter, for the uniform a technique never declares is asked after
    /// on every part of every mesh still.
    /// </summary>
    private EffectParameter Find(string name)
    {
        // This uses TryGetValue rather than a null test because a stored null means the name was
        // already searched and is absent. Testing the value would repeat the search on every call.
        if (!found.TryGetValue(name, out EffectParameter parameter))
            found[name] = parameter = effect.Parameters[name];

        return parameter;
    }

    /// <summary>
    /// An absent name throws here instead of failing inside FNA. GlobalEffectBinding filters with
    /// Contains when it is built, so its writes never reach this throw.
    /// </summary>
    private EffectParameter Required(string name) =>
        Find(name) ?? throw new KeyNotFoundException($"the effect has no parameter {name}");
}
