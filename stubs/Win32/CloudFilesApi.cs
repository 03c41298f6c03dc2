// Stand-in for the Windows Cloud Files API (cldapi.dll), which Wine lacks: a managed replacement of
// the functions that src/ calls. Roots and placeholders are kept in a small JSON store under
// LocalApplicationData, since seed and serve run as separate processes. Instead of a filter driver
// that calls the provider when a program opens a placeholder, a connection asks for the data of
// every placeholder under its root that is not hydrated.
using System.Collections.Concurrent;
using System.Text.Json;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.Storage.FileSystem;

namespace Windows.Win32;

internal static unsafe class PInvoke
{
    private static readonly HRESULT InvalidArgument = new(unchecked((int)0x80070057));
    private static readonly HRESULT AlreadyExists = new(unchecked((int)0x800700B7));
    private static readonly HRESULT PathNotFound = new(unchecked((int)0x80070003));
    private static readonly HRESULT NotASyncRoot = new(unchecked((int)0x80070195));
    private static readonly string StorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelveFen.CloudFilesStandIn", "state.json");
    private static readonly ConcurrentDictionary<long, Connection> Connections = new();
    private static long lastKey;

    internal static HRESULT CfGetPlatformInfo(CF_PLATFORM_INFO* platformVersion)
    {
        var version = Environment.OSVersion.Version;
        platformVersion->BuildNumber = (uint)version.Build;
        platformVersion->RevisionNumber = (uint)Math.Max(0, version.Revision);
        return HRESULT.S_OK;
    }

    internal static HRESULT CfRegisterSyncRoot(string syncRootPath, in CF_SYNC_REGISTRATION registration, in CF_SYNC_POLICIES policies, CF_REGISTER_FLAGS registerFlags)
    {
        var root = new SyncRoot(FullPath(syncRootPath), new string(registration.ProviderName), registration.ProviderId);
        if (!Directory.Exists(root.Path)) return PathNotFound;
        return WithState(state =>
        {
            state.Roots.RemoveAll(item => SamePath(item.Path, root.Path));
            state.Roots.Add(root);
            return HRESULT.S_OK;
        });
    }

    internal static HRESULT CfUnregisterSyncRoot(string syncRootPath)
    {
        var root = FullPath(syncRootPath);
        return WithState(state =>
        {
            if (state.Roots.RemoveAll(item => SamePath(item.Path, root)) == 0) return NotASyncRoot;
            state.Placeholders.RemoveAll(item => Within(item.Path, root));
            return HRESULT.S_OK;
        });
    }

    internal static HRESULT CfCreatePlaceholders(string baseDirectoryPath, Span<CF_PLACEHOLDER_CREATE_INFO> placeholderArray, CF_CREATE_FLAGS createFlags, out uint entriesProcessed)
    {
        var basePath = FullPath(baseDirectoryPath);
        var entries = placeholderArray.ToArray();
        var processed = 0u;
        var result = WithState(state =>
        {
            if (!state.Roots.Any(root => Within(basePath, root.Path))) return NotASyncRoot;
            var outcome = HRESULT.S_OK;
            foreach (var entry in entries)
            {
                var path = Path.Combine(basePath, new string(entry.RelativeFileName));
                var metadata = entry.FsMetadata;
                if (File.Exists(path) || Directory.Exists(path))
                {
                    outcome = AlreadyExists;
                    if (createFlags.HasFlag(CF_CREATE_FLAGS.CF_CREATE_FLAG_STOP_ON_ERROR)) break;
                    continue;
                }
                var directory = (metadata.BasicInfo.FileAttributes & (uint)FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_DIRECTORY) != 0;
                FileSystemInfo item = directory ? Directory.CreateDirectory(path) : new FileInfo(path);
                if (!directory)
                    using (var stream = File.Create(path)) stream.SetLength(metadata.FileSize);
                item.CreationTimeUtc = DateTime.FromFileTimeUtc(metadata.BasicInfo.CreationTime);
                item.LastAccessTimeUtc = DateTime.FromFileTimeUtc(metadata.BasicInfo.LastAccessTime);
                item.LastWriteTimeUtc = DateTime.FromFileTimeUtc(metadata.BasicInfo.LastWriteTime);
                var identity = new ReadOnlySpan<byte>(entry.FileIdentity, checked((int)entry.FileIdentityLength)).ToArray();
                state.Placeholders.Add(new Placeholder(path, identity, metadata.FileSize, directory, false));
                processed++;
            }
            return outcome;
        });
        entriesProcessed = processed;
        return result;
    }

    internal static HRESULT CfConnectSyncRoot(string syncRootPath, CF_CALLBACK_REGISTRATION[] callbackTable, void* callbackContext, CF_CONNECT_FLAGS connectFlags, out CF_CONNECTION_KEY connectionKey)
    {
        var root = FullPath(syncRootPath);
        connectionKey = default;
        if (!WithState(state => state.Roots.Any(item => SamePath(item.Path, root)), save: false)) return NotASyncRoot;
        var connection = new Connection(root, callbackTable.TakeWhile(item => item.Type != CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE).ToArray());
        Connections[connection.Key] = connection;
        connectionKey.Internal = connection.Key;
        connection.Start();
        return HRESULT.S_OK;
    }

    internal static HRESULT CfDisconnectSyncRoot(CF_CONNECTION_KEY connectionKey)
    {
        if (!Connections.TryGetValue(connectionKey.Internal, out var connection)) return InvalidArgument;
        connection.Stop();
        Connections.TryRemove(connectionKey.Internal, out _);
        return HRESULT.S_OK;
    }

    internal static HRESULT CfExecute(in CF_OPERATION_INFO opInfo, ref CF_OPERATION_PARAMETERS opParams)
    {
        if (opInfo.Type != CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA || !Connections.TryGetValue(opInfo.ConnectionKey.Internal, out var connection)) return InvalidArgument;
        var transfer = connection.Current;
        if (transfer is null || transfer.TransferKey != opInfo.TransferKey) return InvalidArgument;
        var data = opParams.TransferData;
        if (data.CompletionStatus.Value != 0)
        {
            transfer.Failed = true;
            return HRESULT.S_OK;
        }
        try
        {
            using var stream = new FileStream(transfer.Path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            stream.Position = data.Offset;
            stream.Write(new ReadOnlySpan<byte>(data.Buffer, checked((int)data.Length)));
        }
        catch (IOException exception) { return new HRESULT(exception.HResult); }
        transfer.Written += data.Length;
        return HRESULT.S_OK;
    }

    private static string FullPath(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static bool SamePath(string path, string other) => path.Equals(other, StringComparison.OrdinalIgnoreCase);

    private static bool Within(string path, string root) => SamePath(path, root) || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs an action on the store under a named mutex, since several processes share it.
    /// </summary>
    private static T WithState<T>(Func<State, T> action, bool save = true)
    {
        using var mutex = new Mutex(false, "TelveFen.CloudFilesStandIn");
        try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
        try
        {
            var state = File.Exists(StorePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StorePath))! : new State();
            var result = action(state);
            if (save)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                // Written aside and moved in, so a process killed meanwhile leaves the old store whole.
                File.WriteAllText(StorePath + ".new", JsonSerializer.Serialize(state));
                File.Move(StorePath + ".new", StorePath, true);
            }
            return result;
        }
        finally { mutex.ReleaseMutex(); }
    }

    private sealed class State
    {
        public List<SyncRoot> Roots { get; set; } = [];
        public List<Placeholder> Placeholders { get; set; } = [];
    }

    private sealed record SyncRoot(string Path, string ProviderName, Guid ProviderId);

    private sealed record Placeholder(string Path, byte[] Identity, long Size, bool Directory, bool Hydrated);

    private sealed class Transfer(string path)
    {
        internal string Path { get; } = path;
        internal long TransferKey { get; } = Interlocked.Increment(ref lastKey);
        internal long RequestKey { get; } = Interlocked.Increment(ref lastKey);
        internal long Written { get; set; }
        internal bool Failed { get; set; }
    }

    /// <summary>
    /// Asks for each placeholder's data once, looking every second for placeholders seeded since.
    /// </summary>
    private sealed class Connection(string root, CF_CALLBACK_REGISTRATION[] callbacks)
    {
        private readonly ManualResetEventSlim stopping = new(false);
        private readonly HashSet<string> requested = new(StringComparer.OrdinalIgnoreCase);
        private Thread? worker;
        internal long Key { get; } = Interlocked.Increment(ref lastKey);
        internal volatile Transfer? Current;

        internal void Start()
        {
            worker = new Thread(Run) { IsBackground = true };
            worker.Start();
        }

        internal void Stop()
        {
            stopping.Set();
            var running = Current;
            var cancel = Callback(CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA);
            if (running is not null && cancel is not null)
            {
                var info = Info(running, 0, null, 0);
                var parameters = new CF_CALLBACK_PARAMETERS();
                cancel(&info, &parameters);
            }
            worker?.Join();
        }

        private CF_CALLBACK? Callback(CF_CALLBACK_TYPE type) => callbacks.FirstOrDefault(item => item.Type == type).Callback;

        private CF_CALLBACK_INFO Info(Transfer transfer, long size, void* identity, int identityLength) => new()
        {
            ConnectionKey = new CF_CONNECTION_KEY { Internal = Key },
            TransferKey = transfer.TransferKey,
            RequestKey = transfer.RequestKey,
            FileIdentity = identity,
            FileIdentityLength = (uint)identityLength,
            FileSize = size
        };

        private void Run()
        {
            var fetch = Callback(CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA);
            do
            {
                var pending = WithState(state => state.Placeholders.Where(item => !item.Directory && !item.Hydrated && Within(item.Path, root)).ToList(), save: false);
                foreach (var placeholder in pending.Where(item => requested.Add(item.Path)))
                {
                    if (stopping.IsSet || fetch is null) break;
                    Fetch(fetch, placeholder);
                }
            } while (!stopping.Wait(1000));
        }

        private void Fetch(CF_CALLBACK fetch, Placeholder placeholder)
        {
            var transfer = new Transfer(placeholder.Path);
            Current = transfer;
            fixed (byte* identity = placeholder.Identity)
            {
                var info = Info(transfer, placeholder.Size, identity, placeholder.Identity.Length);
                var parameters = new CF_CALLBACK_PARAMETERS { FetchData = new() { RequiredFileOffset = 0, RequiredLength = placeholder.Size } };
                fetch(&info, &parameters);
            }
            Current = null;
            // Only a whole file with no failure counts as hydrated; otherwise it stays as it was.
            if (transfer.Failed || transfer.Written != placeholder.Size) return;
            WithState(state =>
            {
                var index = state.Placeholders.FindIndex(item => SamePath(item.Path, placeholder.Path));
                if (index >= 0) state.Placeholders[index] = state.Placeholders[index] with { Hydrated = true };
                return index;
            });
        }
    }
}
