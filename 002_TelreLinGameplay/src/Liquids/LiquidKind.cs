namespace TelreLin.Gameplay.Liquids;

/// <summary>Determines what <see cref="WeatherSystem"/> liquid to target (rain/fire) and which gameplay effects occur.</summary>
public enum LiquidKind : byte
{
    /// <summary>
    /// Water is zero, so an unset liquid is treated as Water.
    /// </summary>
    Water,
    Lava
}
