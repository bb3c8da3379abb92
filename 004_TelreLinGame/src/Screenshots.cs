using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace TelreLin.Game;

/// <summary>Saves the back buffer as a PNG.</summary>
public static class Screenshots
{
    /// <summary>Saves the back buffer as an opaque PNG at <paramref name="path"/>. False -
    /// with a report on the error channel - when the file cannot be written.</summary>
    public static bool Save(GraphicsDevice device, string path)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(path);

        var width = device.PresentationParameters.BackBufferWidth;
        var height = device.PresentationParameters.BackBufferHeight;
        // There is one entry per pixel; a 1280x720 back buffer needs 921600.
        var pixels = new Color[width * height];
        device.GetBackBufferData(pixels);
        for (var i = 0; i < pixels.Length; i++) // Magicka draws with alpha 0
        {
            // Forcing full opacity keeps the PNG from showing as transparent.
            pixels[i].A = byte.MaxValue;
        }

        // Only file errors are caught. A failure while reading or building the texture propagates.
        using var image = new Texture2D(device, width, height);
        image.SetData(pixels);
        try
        {
            // File.Create replaces any existing file at the path.
            using var file = File.Create(path);
            image.SaveAsPng(file, width, height);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"TelreLin: cannot save {path}: {ex.Message}");
            return false;
        }
    }
}
