namespace TelreLin.StandIn;

/// <summary>Writes the Tome, the menu, the HUD, the fonts and the menus' strings.</summary>
internal static class Menu
{
    public static void Write(Install install)
    {
    }
}
