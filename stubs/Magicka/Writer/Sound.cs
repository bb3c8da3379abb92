namespace TelreLin.StandIn;

/// <summary>Writes the XACT settings, sound banks, wave bank and Audio/SoundList.</summary>
internal static class Sound
{
    public static void Write(Install install)
    {
    }
}
