// The writer of stubs/Magicka, a stand-in Magicka install: not Magicka, but the smallest files in
// Magicka's formats, as this project's readers read them, that each mode of the game reads on its
// normal path. Its art is blank, its sounds are short tones, its words are its own, and there is no
// Magicka.exe. Run `dotnet run --project stubs/Magicka/Writer` to write the install again.
using System.Runtime.CompilerServices;

namespace TelreLin.StandIn;

internal static class Program
{
    /// <summary>Writes the install into the folder given, else into stubs/Magicka beside this writer.</summary>
    private static int Main(string[] args)
    {
        var install = new Install(args.Length > 0 ? args[0] : Path.GetDirectoryName(Here())!);
        Effects.Write(install);
        Menu.Write(install);
        Sound.Write(install);
        Characters.Write(install);
        Levels.Write(install);
        Console.WriteLine($"wrote the stand-in Magicka install in {install.Root}");
        return 0;
    }

    /// <summary>This writer's own folder, as the compiler saw it.</summary>
    private static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
}
