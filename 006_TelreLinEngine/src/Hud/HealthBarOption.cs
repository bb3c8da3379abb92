namespace TelreLin.Engine.Hud;

/// <summary>Which health bars the settings show over the world.</summary>
public enum HealthBarOption
{
    /// <summary>The players' bars and the shields' bars.</summary>
    Default,

    /// <summary>No bars at all.</summary>
    Off,

    /// <summary>The players' and shields' bars, and every living enemy's.</summary>
    Enemies,
}
