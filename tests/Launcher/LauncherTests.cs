using System.Diagnostics;
using Xunit;

namespace TelreLin.Tests.Launcher;

/// <summary>The TelreLin executable started as a user starts it, with its data folder in a folder of the test's own.</summary>
public sealed class LauncherTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("telrelin-launcher-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>Where the launcher's log is when the user's data folder is the test's.</summary>
    string Logs => Path.Combine(root, "data", "TelreLin", "logs");

    /// <summary>Runs TelreLin to its end: its exit code and what it wrote to the error stream.</summary>
    (int Code, string Errors) Run(params string[] args)
    {
        // The launcher is built beside the tests, which reference it, with its own runtime and dependency files.
        ProcessStartInfo start = new("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = root,
        };
        foreach (string arg in (string[])[Path.Combine(AppContext.BaseDirectory, "TelreLin.dll"), .. args])
            start.ArgumentList.Add(arg);
        // The data folder, where the log goes, follows XDG_DATA_HOME; no Magicka is looked for in the user's.
        start.Environment["XDG_DATA_HOME"] = Path.Combine(root, "data");
        start.Environment.Remove("MAGICKA_DIR");

        using Process process = Process.Start(start)!;
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        string errors = process.StandardError.ReadToEnd();
        output.Wait();
        Assert.True(process.WaitForExit(60_000), "TelreLin did not end");
        return (process.ExitCode, errors);
    }

    [Fact]
    public void ABadArgumentEndsWithTwoAndTheUsage()
    {
        (int code, string errors) = Run("--bogus");

        Assert.Equal(2, code);
        Assert.Contains("unknown argument \"--bogus\"", errors);
        Assert.Contains("usage: TelreLin", errors);
    }

    [Fact]
    public void AMissingLevelEndsWithTwo()
    {
        string content = Directory.CreateDirectory(Path.Combine(root, "Magicka", "Content", "Levels")).Parent!.FullName;
        File.WriteAllText(Path.Combine(content, "Levels", "other.lvl"), "<Level/>");

        (int code, string errors) = Run("--content", content, "--level", "absent");

        Assert.Equal(2, code);
        Assert.Contains("no level named \"absent\"", errors);
    }

    [Fact]
    public void TheLogIsKeptAndTheEarlierOneRotatedOnASecondStart()
    {
        Run("--first");
        Assert.Contains("arguments: --first", File.ReadAllText(Path.Combine(Logs, "telrelin.log")));

        Run("--second");

        string log = File.ReadAllText(Path.Combine(Logs, "telrelin.log"));
        Assert.Contains("arguments: --second", log);
        Assert.Contains("unknown argument \"--second\"", log);
        Assert.DoesNotContain("--first", log);
        Assert.Contains("arguments: --first", File.ReadAllText(Path.Combine(Logs, "telrelin.old.log")));
    }
}
