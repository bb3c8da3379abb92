namespace TelreLin.StandIn;

/// <summary>Writes the levels, their scenes, models, scripts, dialogs and map cutscenes.</summary>
internal static class Levels
{
    public static void Write(Install install)
    {
    }
}
