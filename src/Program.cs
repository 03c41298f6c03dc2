/*
 * Command-line entry point that checks the Windows build and Cloud Files availability, then
 * dispatches a verb to register, seed, serve, report status for or unregister a sync root. Results
 * go to stdout as one line of JSON, and failures go to stderr with ok=false and the same code the
 * process returns. Options are parsed once into CommandOptions, and the handlers read --root,
 * --source, --broker, --token, --icon and --seed from it.
 */
using System.Text.Json;

namespace TelveFen.Provider;

internal static class Program
{
    private const string Version = "2.79.0";

    /// <summary>
    /// Exit codes are 0 for success, 1 for any exception from a command, 2 for a Windows build that
    /// is too old, 3 when the Cloud Files platform query fails, and 4 for an unknown verb.
    /// </summary>
    private static unsafe int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 16299)) return Fail("O TelveFen requer Windows 10 1709 ou posterior.", 2);
        var platform = new Windows.Win32.Storage.CloudFilters.CF_PLATFORM_INFO();
        var platformResult = Windows.Win32.PInvoke.CfGetPlatformInfo(&platform);
        if (platformResult.Failed) return Fail($"Cloud Files API indisponível: 0x{platformResult.Value:X8}", 3);
        // No arguments, "probe" or "--version" report the version and platform build without
        // parsing options, so trailing arguments are ignored.
        if (args.Length == 0 || args[0] is "probe" or "--version")
        {
            WriteJson(new { ok = true, provider = "TelveFen", version = Version, platform = $"{platform.BuildNumber}.{platform.RevisionNumber}" });
            return 0;
        }
        try
        {
            var command = args[0].ToLowerInvariant();
            // Options are parsed before dispatch, so a malformed option fails with code 1 even
            // when the verb is unknown.
            var options = CommandOptions.Parse(args.Skip(1));
            return command switch
            {
                "register" => Register(options),
                "seed" => Seed(options),
                "serve" => Serve(options),
                "unregister" => Unregister(options),
                "status" => Status(options),
                _ => Fail("Comando inválido. Use probe, register, seed, serve, status ou unregister.", 4)
            };
        }
        catch (Exception exception) { return Fail(exception.Message, 1); }
    }

    private static int Register(CommandOptions options)
    {
        var root = options.RequiredPath("root");
        CloudFilesProvider.Register(root);
        ExplorerNamespace.Register(root, options.Value("icon"));
        WriteJson(new { ok = true, command = "registered", root });
        return 0;
    }

    private static int Seed(CommandOptions options)
    {
        var root = options.RequiredPath("root");
        var source = options.Value("source");
        var broker = options.Value("broker");
        // --source wins when both sources are given; otherwise --broker and --token are passed to
        // BrokerClient.Create as given, possibly null.
        var count = source is not null ? CloudFilesProvider.SeedFromDirectory(root, Path.GetFullPath(source)) : CloudFilesProvider.SeedFromBroker(root, BrokerClient.Create(broker, options.Value("token")));
        WriteJson(new { ok = true, command = "seeded", root, source, broker, entries = count });
        return 0;
    }

    private static int Serve(CommandOptions options)
    {
        var root = options.RequiredPath("root");
        var source = options.Value("source");
        var broker = options.Value("broker");
        // Unlike Seed, serving requires one of the two sources before it does anything.
        if (source is null && broker is null) throw new ArgumentException("Informe --source <pasta> ou --broker <url>.");
        var brokerClient = broker is null ? null : BrokerClient.Create(broker, options.Value("token"));
        // --seed is checked by presence only, so a bare "--seed" seeds before connecting.
        if (options.Has("seed"))
        {
            if (source is not null) CloudFilesProvider.SeedFromDirectory(root, Path.GetFullPath(source));
            else CloudFilesProvider.SeedFromBroker(root, brokerClient!);
        }
        // The using block disposes the provider, disconnecting the root, once the wait below
        // returns.
        using (source is not null ? CloudFilesProvider.Connect(root, Path.GetFullPath(source)) : CloudFilesProvider.Connect(root, brokerClient!))
        {
            WriteJson(new { ok = true, command = "serving", root, source, broker, pid = Environment.ProcessId });
            using var stopped = new ManualResetEventSlim(false);
            // Ctrl+C is cancelled so the process does not terminate at once; the event is set
            // instead, and the using block then runs Dispose.
            Console.CancelKeyPress += (_, eventArgs) => { eventArgs.Cancel = true; stopped.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.Set();
            stopped.Wait();
        }
        return 0;
    }

    private static int Unregister(CommandOptions options)
    {
        var root = options.RequiredPath("root");
        // The Explorer entry is removed before the sync root registration, the reverse of the
        // order Register applies them.
        ExplorerNamespace.Unregister();
        CloudFilesProvider.Unregister(root);
        WriteJson(new { ok = true, command = "unregistered", root });
        return 0;
    }

    private static int Status(CommandOptions options)
    {
        var root = options.RequiredPath("root");
        WriteJson(new { ok = true, command = "status", root, rootExists = Directory.Exists(root), registered = ExplorerNamespace.IsRegistered(root) });
        return 0;
    }

    private static void WriteJson(object value) => Console.WriteLine(JsonSerializer.Serialize(value, JsonDefaults.Options));

    /// <summary>
    /// Errors use the same JSON options as results but go to stderr.
    /// </summary>
    private static int Fail(string message, int code)
    {
        Console.Error.WriteLine(JsonSerializer.Serialize(new { ok = false, error = message, code }, JsonDefaults.Options));
        return code;
    }
}

internal sealed class CommandOptions
{
    private readonly Dictionary<string, string?> values;

    private CommandOptions(Dictionary<string, string?> values) => this.values = values;

    /// <summary>
    /// Every argument must start with "--". A following argument that does not start with "--"
    /// becomes its value; otherwise the value is null. For example, "--root C:\r --seed --token
    /// abc" gives root=C:\r, seed=null and token=abc. Keys are case-insensitive, and a repeated key
    /// keeps its last value.
    /// </summary>
    internal static CommandOptions Parse(IEnumerable<string> arguments)
    {
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var list = arguments.ToArray();
        for (var index = 0; index < list.Length; index++)
        {
            var item = list[index];
            if (!item.StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException("Opção inválida: " + item);
            string? value = null;
            // A value that itself starts with "--" cannot be given, since it is read as the next
            // option.
            if (index + 1 < list.Length && !list[index + 1].StartsWith("--", StringComparison.Ordinal)) value = list[++index];
            values[item[2..]] = value;
        }
        return new CommandOptions(values);
    }

    internal bool Has(string key) => values.ContainsKey(key);
    internal string? Value(string key) => values.GetValueOrDefault(key);
    internal string RequiredPath(string key)
    {
        var value = Value(key);
        // Missing, value-less and blank options are all rejected here.
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Informe --" + key + " <caminho>.");
        // Environment variables are expanded before normalizing, so values like
        // "%USERPROFILE%\\TelveFen" work.
        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(value));
    }
}

internal static class JsonDefaults
{
    /// <summary>
    /// Web defaults give camelCase property names, and WriteIndented false keeps each result on a
    /// single line.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = false };
}
