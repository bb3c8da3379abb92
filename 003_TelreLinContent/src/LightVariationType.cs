namespace TelreLin.Content;

/// <summary>
/// How a light's strength varies over time, shared by level lights, template lights and effect
/// lights. The content names only <see cref="None"/> here: a steady light. The files store it as a
/// number, so other values read through as they are.
/// </summary>
public enum LightVariationType
{
    /// <summary>A steady light.</summary>
    None,
}
