using System;
using System.Collections.Generic;
using System.Linq;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// Binds the shared, pass-global shader constants of an effect: the camera
/// matrices, the camera position, and the per-frame clock.  These are fixed in
/// name, type and meaning, unlike the tweakable parameters, so they travel as
/// values of <see cref="GlobalEffectValues"/>.
///
/// Each pass binds only the constants its own shaders declare, decided once,
/// when the binding is created.
/// </summary>
public sealed class GlobalEffectBinding
{
    // Only those are the constants a pass can depend on.  Anything else is
    // tweakable.
    public const string View = "View";
    public const string Projection = "Projection";
    public const string ViewProjection = "ViewProjection";
    public const string InverseViewProjection = "InverseViewProjection";
    public const string CameraPosition = "CameraPosition";
    public const string EyeOfTheBeholder = "EyeOfTheBeholder";
    public const string Time = "Time";

    /// <summary>
    /// Apply writes the constants in this order. A new constant needs both an entry here and a case
    /// in Apply's switch, or it is never bound.
    /// </summary>
    private static readonly string[] Globals =
    [
        View, Projection, ViewProjection, InverseViewProjection,
        CameraPosition, EyeOfTheBeholder, Time,
    ];

    private readonly IEffectParameters parameters;

    public GlobalEffectBinding(IEffectParameters parameters, IEnumerable<string> shared)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(shared);

        this.parameters = parameters;

        // The comparison is ordinal, so a name differing only by case from a constant does not
        // match. Duplicates in shared collapse.
        HashSet<string> sharedNames = shared.ToHashSet(StringComparer.Ordinal);
        // A name must be both shared and declared by the effect, so Apply never asks for a
        // parameter the effect lacks. An empty shared leaves Bound empty, and Apply then does
        // nothing.
        Bound = [.. Globals.Where(name => sharedNames.Contains(name) && parameters.Contains(name))];
    }

    /// <summary>The globals this pass's shaders actually declare.</summary>
    public IReadOnlyList<string> Bound { get; }

    public void Apply(GlobalEffectValues values)
    {
        ArgumentNullException.ThrowIfNull(values);

        foreach (string name in Bound)
        {
            // There is no default case because Bound only ever holds names taken from Globals.
            switch (name)
            {
                case View: parameters.SetValue(name, values.View); break;
                case Projection: parameters.SetValue(name, values.Projection); break;
                case ViewProjection: parameters.SetValue(name, values.ViewProjection); break;
                case InverseViewProjection: parameters.SetValue(name, values.InverseViewProjection); break;
                case CameraPosition: parameters.SetValue(name, values.CameraPosition); break;
                case EyeOfTheBeholder: parameters.SetValue(name, values.EyeOfTheBeholder); break;
                case Time: parameters.SetValue(name, values.Time); break;
            }
        }
    }
}
