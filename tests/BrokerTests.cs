using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace TelveFen.Provider.Tests;

public class BrokerTests : WineTest
{
    private const string Token = "telvefen-test-token-0123456789abcdef";
    private readonly string folder, root, address;
    private readonly string[] files;
    private readonly Process broker;

    public BrokerTests()
    {
        folder = Path.Combine(Temp, "broker");
        root = Path.Combine(Temp, "root");
        files = MakeTree(folder);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        address = $"http://127.0.0.1:{port}/";
        broker = Start("dotnet", Path.Combine(AppContext.BaseDirectory, "Broker.dll"), "--folder", folder, "--port", port.ToString(), "--token", Token);
        Assert.Equal("listening", broker.StandardOutput.ReadLine());
        AssertOk(Run("register", "--root", Win(root)), "registered");
    }

    [Fact]
    public void SeedFromBrokerMirrorsItsFolder()
    {
        var seeded = Run("seed", "--root", Win(root), "--broker", address, "--token", Token);
        AssertOk(seeded, "seeded");
        Assert.Equal(5, seeded.Json.GetProperty("entries").GetInt32());
        AssertMirrors(folder, root, files);
    }

    [Fact]
    public void ServeFromBrokerHydratesPlaceholdersWithItsBytes()
    {
        using var serve = StartProgram("serve", "--root", Win(root), "--broker", address, "--token", Token, "--seed");
        try
        {
            Assert.Contains("\"command\":\"serving\"", serve.StandardOutput.ReadLine());
            WaitForBytes(folder, root, files);
        }
        finally { Assert.Equal(0, Interrupt(serve)); }
    }

    [Fact]
    public void SeedRefusesAWrongTokenAndAnUnsafeBroker()
    {
        (string Broker, string Token, string Error)[] cases =
        [
            (address, "x" + Token, "401"),
            (address, "curto", "Informe um --token local seguro."),
            (address.Replace("http:", "https:"), Token, "HTTP local"),
            ("http://broker.invalid/", Token, "HTTP local"),
        ];
        foreach (var (brokerAddress, token, error) in cases)
        {
            var (code, json) = Run("seed", "--root", Win(root), "--broker", brokerAddress, "--token", token);
            Assert.Equal(1, code);
            Assert.Contains(error, json.GetProperty("error").GetString());
            Assert.Empty(Directory.EnumerateFileSystemEntries(root));
        }
    }

    public override void Dispose()
    {
        broker.Kill();
        broker.Dispose();
        base.Dispose();
    }
}
