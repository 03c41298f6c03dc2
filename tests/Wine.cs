using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

// The program shares one Wine prefix, its registry and the stand-in's store, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelveFen.Provider.Tests;

/// <summary>
/// Runs the published program under Wine as a user would, in a temporary folder of its own.
/// </summary>
public abstract class WineTest : IDisposable
{
    private static readonly string Exe = Path.Combine(FindRepository(), "out", "TelveFen.Provider.exe");
    protected readonly string Temp = Directory.CreateTempSubdirectory("telvefen-").FullName;

    /// <summary>The Windows path of a Linux path, through Wine's Z: drive.</summary>
    protected static string Win(string path) => "Z:" + path.Replace('/', '\\');

    protected static Process Start(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["WINEDEBUG"] = "-all";
        return Process.Start(info)!;
    }

    protected static Process StartProgram(params string[] args) => Start("wine", [Exe, .. args]);

    /// <summary>Runs a command and returns its exit code and the JSON line it printed.</summary>
    protected static (int Code, JsonElement Json) Run(params string[] args)
    {
        using var process = StartProgram(args);
        var error = process.StandardError.ReadToEndAsync();
        var reading = process.StandardOutput.ReadToEndAsync();
        var exited = process.WaitForExit(120_000);
        if (!exited) process.Kill(true);
        Assert.True(exited, "O programa não terminou em dois minutos.");
        var output = reading.Result;
        var line = (output + "\n" + error.Result).Split('\n').LastOrDefault(text => text.StartsWith('{'));
        Assert.True(line is not null, $"Sem linha JSON ({process.ExitCode}): {output}{error.Result}");
        return (process.ExitCode, JsonDocument.Parse(line).RootElement.Clone());
    }

    protected static void AssertOk((int Code, JsonElement Json) result, string command)
    {
        Assert.True(result.Code == 0, result.Json.ToString());
        Assert.Equal(command, result.Json.GetProperty("command").GetString());
    }

    /// <summary>Waits until every file of the source holds the same bytes under the root.</summary>
    protected static void WaitForBytes(string source, string root, IEnumerable<string> files) =>
        WaitUntil(() => files.All(file => File.ReadAllBytes(Path.Combine(source, file)).AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(root, file)))), "Os placeholders não foram hidratados.");

    /// <summary>Polls a condition for up to a minute, failing with the message when it never holds.</summary>
    protected static void WaitUntil(Func<bool> done, string message)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, message);
            Thread.Sleep(50);
        }
    }

    /// <summary>Ends a serve process as Ctrl+C would and returns its exit code.</summary>
    protected static int Interrupt(Process process)
    {
        Start("kill", "-INT", process.Id.ToString()).WaitForExit();
        if (!process.WaitForExit(30_000)) process.Kill(true);
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>A source tree with a nested folder and a file over 1 MiB, with fixed modified times.</summary>
    protected static string[] MakeTree(string folder)
    {
        string[] files = ["a.txt", "nested/big.bin", "nested/deep/c.txt"];
        foreach (var file in files)
        {
            var path = Path.Combine(folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, file.EndsWith(".bin") ? RandomNumberGenerator.GetBytes(1_500_000) : System.Text.Encoding.UTF8.GetBytes("olá " + file));
            File.SetLastWriteTimeUtc(path, new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc).AddMinutes(file.Length));
        }
        return files;
    }

    /// <summary>Checks that the root holds the source's folders and files, with their sizes and modified times.</summary>
    protected static void AssertMirrors(string source, string root, string[] files)
    {
        foreach (var file in files)
        {
            FileInfo expected = new(Path.Combine(source, file)), actual = new(Path.Combine(root, file));
            Assert.True(actual.Exists, file);
            Assert.Equal(expected.Length, actual.Length);
            Assert.Equal(expected.LastWriteTimeUtc, actual.LastWriteTimeUtc);
        }
        Assert.Equal(Directory.GetFileSystemEntries(source, "*", SearchOption.AllDirectories).Select(entry => Path.GetRelativePath(source, entry)).Order(),
            Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Select(entry => Path.GetRelativePath(root, entry)).Order());
    }

    private static string FindRepository()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "src", "TelveFen.Provider.csproj"))) folder = folder.Parent!;
        return folder.FullName;
    }

    public virtual void Dispose() => Directory.Delete(Temp, true);
}
