namespace TelreLin.StandIn;

/// <summary>Writes the effects (Shaders/, EffectTextures/ and XNAnimation.dll).</summary>
internal static class Effects
{
    public static void Write(Install install)
    {
    }
}
