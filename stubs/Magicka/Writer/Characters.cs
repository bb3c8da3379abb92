namespace TelreLin.StandIn;

/// <summary>Writes the character templates, their skeletons and the items.</summary>
internal static class Characters
{
    public static void Write(Install install)
    {
    }
}
