using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Xunit;

namespace TelveFen.Provider.Tests;

public class ProviderTests : WineTest
{
    [Fact]
    public void ProbeAndNoArgumentsReportTheRunningWindows()
    {
        using var ver = Start("wine", "cmd", "/c", "ver");
        var build = Regex.Match(ver.StandardOutput.ReadToEnd(), @"10\.0\.(\d+)").Groups[1].Value;
        foreach (var args in new[] { new[] { "probe" }, [] })
        {
            var (code, json) = Run(args);
            Assert.Equal(0, code);
            Assert.True(json.GetProperty("ok").GetBoolean());
            Assert.Equal("2.79.0", json.GetProperty("version").GetString());
            Assert.StartsWith(build + ".", json.GetProperty("platform").GetString());
        }
    }

    [Fact]
    public void RegisterThenUnregisterShowInStatus()
    {
        var root = Path.Combine(Temp, "TelveFen");
        AssertOk(Run("register", "--root", Win(root)), "registered");
        Assert.True(Directory.Exists(root));
        var status = Run("status", "--root", Win(root)).Json;
        Assert.True(status.GetProperty("registered").GetBoolean());
        Assert.True(status.GetProperty("rootExists").GetBoolean());
        AssertOk(Run("unregister", "--root", Win(root)), "unregistered");
        Assert.False(Run("status", "--root", Win(root)).Json.GetProperty("registered").GetBoolean());
    }

    [Fact]
    public void SeedFromSourceMirrorsTreeAndRefusesSourceInsideRoot()
    {
        // The source's name begins with the root's, yet it lies beside the root.
        string root = Path.Combine(Temp, "TelveFen"), source = Path.Combine(Temp, "TelveFen-src");
        var files = MakeTree(source);
        AssertOk(Run("register", "--root", Win(root)), "registered");
        var seeded = Run("seed", "--root", Win(root), "--source", Win(source));
        AssertOk(seeded, "seeded");
        Assert.Equal(5, seeded.Json.GetProperty("entries").GetInt32());
        AssertMirrors(source, root, files);
        AssertOk(Run("seed", "--root", Win(root), "--source", Win(source)), "seeded");
        // A root inside the source is left out of the tree it mirrors.
        var inner = Path.Combine(source, "inner");
        AssertOk(Run("register", "--root", Win(inner)), "registered");
        var around = Run("seed", "--root", Win(inner), "--source", Win(source));
        AssertOk(around, "seeded");
        Assert.Equal(5, around.Json.GetProperty("entries").GetInt32());
        Assert.False(Directory.Exists(Path.Combine(inner, "inner")));
        var inside = Run("seed", "--root", Win(root), "--source", Win(Path.Combine(root, "nested")));
        Assert.Equal(1, inside.Code);
        Assert.Equal("A origem não pode ficar dentro da raiz sincronizada.", inside.Json.GetProperty("error").GetString());
    }

    [Fact]
    public void ServeFromSourceHydratesPlaceholdersButNotOnesWhoseSourceIsGone()
    {
        string root = Path.Combine(Temp, "root"), source = Path.Combine(Temp, "source");
        var files = MakeTree(source);
        var gone = Path.Combine(source, "gone.txt");
        File.WriteAllText(gone, "apagado");
        AssertOk(Run("register", "--root", Win(root)), "registered");
        AssertOk(Run("seed", "--root", Win(root), "--source", Win(source)), "seeded");
        File.Delete(gone);
        using var serve = StartProgram("serve", "--root", Win(root), "--source", Win(source), "--seed");
        try
        {
            Assert.Contains("\"command\":\"serving\"", serve.StandardOutput.ReadLine());
            // Placeholders are fetched in the order they were seeded, top-level files before nested ones.
            WaitForBytes(source, root, files);
            Assert.Equal(new byte[7], File.ReadAllBytes(Path.Combine(root, "gone.txt")));
        }
        finally { Assert.Equal(0, Interrupt(serve)); }
    }

    [Fact]
    public void CtrlCDuringAFetchCancelsIt()
    {
        string root = Path.Combine(Temp, "root"), source = Path.Combine(Temp, "source");
        Directory.CreateDirectory(source);
        // A sparse 1 GiB file: random first bytes, a 1 as its last byte, zeros between.
        var head = RandomNumberGenerator.GetBytes(4096);
        using (var file = File.Create(Path.Combine(source, "huge.bin")))
        {
            file.Write(head);
            file.SetLength(1L << 30);
            file.Position = file.Length - 1;
            file.WriteByte(1);
        }
        AssertOk(Run("register", "--root", Win(root)), "registered");
        using var serve = StartProgram("serve", "--root", Win(root), "--source", Win(source), "--seed");
        var placeholder = Path.Combine(root, "huge.bin");
        var start = new byte[4096];
        WaitUntil(() =>
        {
            if (File.Exists(placeholder))
                using (var stream = File.OpenRead(placeholder)) stream.ReadAtLeast(start, start.Length, false);
            return start.SequenceEqual(head);
        }, "A hidratação não começou.");
        Assert.Equal(0, Interrupt(serve));
        // Without the cancel, disconnecting would wait for the whole file.
        using var left = File.OpenRead(placeholder);
        left.Position = left.Length - 1;
        Assert.Equal(0, left.ReadByte());
    }

    [Theory]
    [InlineData(4, "frobnicate")]
    [InlineData(1, "status", "stray")]
    [InlineData(1, "status")]
    [InlineData(1, "serve", "--root", "Z:\\tmp")]
    public void InvalidCommandLinesFailWithTheirCode(int expected, params string[] args)
    {
        var (code, json) = Run(args);
        Assert.Equal(expected, code);
        Assert.False(json.GetProperty("ok").GetBoolean());
        Assert.Equal(expected, json.GetProperty("code").GetInt32());
    }
}
