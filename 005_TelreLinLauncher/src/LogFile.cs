using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using TelreLin.Engine;

namespace TelreLin.Launcher;

/// <summary>
/// The launcher's own log: everything it writes to stdout or stderr lands in
/// <c>&lt;data folder&gt;/logs/telrelin.log</c> as well as in the terminal. The
/// file is fresh every start; the previous session's is kept beside it as
/// <c>telrelin.old.log</c>.
/// </summary>
/// <remarks>
/// Writes may come from more than one thread. A <see cref="TextWriter.Synchronized"/> wrapper
/// (and the output one, which <see cref="Console.SetOut"/> keeps in any case) makes lines whole
/// rather than interleaved.
/// </remarks>
internal sealed class LogFile : IDisposable
{
    private readonly StreamWriter? file;
    /// <summary>
    /// Both are captured when the constructor runs, which is before Start redirects Console, so
    /// they stay the terminal's own writers that Dispose puts back.
    /// </summary>
    private readonly TextWriter output = Console.Out;
    private readonly TextWriter error = Console.Error;

    private LogFile(StreamWriter? file) => this.file = file;

    /// <summary>The folder the log (and the game's other logs) live in.</summary>
    public static string Directory => DataFolder.Of("logs");

    /// <summary>This session's log file.</summary>
    public static string FilePath => Path.Combine(Directory, "telrelin.log");

    /// <summary>The build's recorded version, which the startup line carries.</summary>
    public static string Version => typeof(LogFile).Assembly
                                                   .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                                                   ?.InformationalVersion
                                 ?? "unknown";

    /// <summary>
    /// Starts the log: points the process's standard streams at the file as well as the terminal,
    /// and writes a first line that makes a session identifiable from the log alone. If the folder
    /// cannot be written to, the game runs anyway and says so, once, on the terminal.
    /// </summary>
    public static LogFile Start(IReadOnlyList<string> args)
    {
        StreamWriter? file = null;

        try
        {
            System.IO.Directory.CreateDirectory(Directory);

            // The move happens before the new file is opened, so only one earlier session is kept;
            // overwrite drops the one before it.
            if (File.Exists(FilePath))
            {
                File.Move(FilePath, Path.Combine(Directory, "telrelin.old.log"), overwrite: true);
            }

            // AutoFlush keeps lines already written in the file if the process dies.
            // UTF8Encoding(false) writes no byte-order mark.
            file = new StreamWriter(FilePath, append: false, new UTF8Encoding(false)) { AutoFlush = true };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"TelreLin: no log file ({e.Message})");
        }

        // This must come before SetOut, or the fields would capture the tees instead of the
        // terminal.
        var log = new LogFile(file);

        if (file is not null)
        {
            // A single synchronized archive is shared by both tees, so output and error lines
            // reach the file one at a time.
            var archive = TextWriter.Synchronized(file);
            Console.SetOut(TextWriter.Synchronized(new Tee(log.output, archive)));
            Console.SetError(TextWriter.Synchronized(new Tee(log.error, archive)));
        }

        Console.WriteLine($"TelreLin {Version} on {RuntimeInformation.OSDescription} " +
                          $"({RuntimeInformation.OSArchitecture}), .NET {Environment.Version}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}, " +
                          $"arguments: {string.Join(' ', args)}");

        // games crash; SDL's window disappears with the process, taking the exception with it
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Console.Error.WriteLine($"TelreLin: crashed: {e.ExceptionObject}");

        return log;
    }

    public void Dispose()
    {
        // The streams are restored before the file closes, so no later write reaches a disposed
        // writer.
        Console.SetOut(output);
        Console.SetError(error);
        file?.Dispose();
    }

    /// <summary>One write, two destinations.</summary>
    private sealed class Tee(TextWriter first, TextWriter second) : TextWriter
    {
        /// <summary>
        /// Other TextWriter overloads use the base class versions, which end in Write(char) or
        /// Write(string), so they also reach both writers.
        /// </summary>
        public override Encoding Encoding => first.Encoding;

        public override void Write(char value)
        {
            first.Write(value);
            second.Write(value);
        }

        public override void Write(string? value)
        {
            first.Write(value);
            second.Write(value);
        }

        public override void WriteLine(string? value)
        {
            first.WriteLine(value);
            second.WriteLine(value);
        }

        public override void Flush()
        {
            first.Flush();
            second.Flush();
        }
    }
}
