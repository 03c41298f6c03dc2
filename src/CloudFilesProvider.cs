/*
 * Acts as a Windows Cloud Files sync provider. Seeding creates in-sync placeholders under a sync
 * root, and each one carries a "local:" relative path or a "remote:" broker id as its identity;
 * serving connects callbacks that fill file contents on demand. Seeding either walks a source
 * directory breadth-first or takes a broker manifest sorted by depth, and both paths feed
 * CreatePlaceholder. Connect stores the data source in static fields that the static FetchData
 * callback reads, so one source is active per process and must be set before ConnectCore connects.
 * FetchData copies the requested range in chunks of up to 1 MiB, and CancelFetchData trips the
 * cancellation token that FetchData registered for the request.
 */
using System.Collections.Concurrent;
using System.Text;
using Windows.Win32;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.Storage.FileSystem;

namespace TelveFen.Provider;

internal sealed partial class CloudFilesProvider : IDisposable
{
    private static readonly Guid ProviderId = new("684ED7C8-7791-4F85-92EC-05B6A0CB9D25");
    /// <summary>
    /// The delegates live in static fields so they stay reachable while the platform holds the
    /// callback pointers registered in ConnectCore; a delegate collected by the garbage collector
    /// would leave a dangling callback.
    /// </summary>
    private static readonly unsafe CF_CALLBACK FetchDataCallback = FetchData;
    private static readonly unsafe CF_CALLBACK CancelFetchDataCallback = CancelFetchData;
    /// <summary>
    /// Maps each in-flight fetch's request key to its cancellation source; FetchData adds and
    /// removes entries, while CancelFetchData only looks them up.
    /// </summary>
    private static readonly ConcurrentDictionary<long, CancellationTokenSource> Fetches = new();
    /// <summary>
    /// Fetch source shared by all callbacks: sourceRoot resolves "local:" identities and
    /// brokerSource serves "remote:" ones; each Connect overload sets one and clears the other.
    /// </summary>
    private static string sourceRoot = string.Empty;
    private static BrokerClient? brokerSource;
    /// <summary>
    /// Set by ConnectCore; Dispose acts only while connected is true, so a second Dispose does
    /// nothing.
    /// </summary>
    private CF_CONNECTION_KEY connectionKey;
    private bool connected;

    private CloudFilesProvider() { }

    /// <summary>
    /// A missing root directory returns quietly; any failure reported by CfUnregisterSyncRoot is
    /// thrown as an exception.
    /// </summary>
    internal static void Unregister(string rootPath)
    {
        if (!Directory.Exists(rootPath)) return;
        PInvoke.CfUnregisterSyncRoot(rootPath).ThrowOnFailure();
    }

    /// <summary>
    /// Mirrors the source tree into placeholders breadth-first, where each queue entry pairs a
    /// source directory with its placeholder directory; the return value counts every directory and
    /// file created. Identities are source-relative with forward slashes: source C:\src and file
    /// C:\src\a\b.txt give "local:a/b.txt", which FetchData resolves back against sourceRoot.
    /// </summary>
    internal static int SeedFromDirectory(string rootPath, string sourcePath)
    {
        if (!Directory.Exists(rootPath)) throw new DirectoryNotFoundException("A raiz do TelveFen não existe.");
        if (!Directory.Exists(sourcePath)) throw new DirectoryNotFoundException("A pasta de origem não existe.");
        // Seeding a source that sits inside the root would enumerate the placeholders it creates,
        // so this case is refused; as in SeedFromBroker, a sibling like "root2" is not inside.
        var rootFull = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // A source equal to the root is refused as well, since C:\r\ starts with C:\r\.
        if ((Path.GetFullPath(sourcePath) + Path.DirectorySeparatorChar).StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("A origem não pode ficar dentro da raiz sincronizada.");
        var count = 0;
        var queue = new Queue<(string source, string placeholder)>();
        queue.Enqueue((Path.GetFullPath(sourcePath), Path.GetFullPath(rootPath)));
        while (queue.Count > 0)
        {
            var (source, placeholder) = queue.Dequeue();
            foreach (var directory in Directory.EnumerateDirectories(source))
            {
                // A root inside the source is skipped, or the walk would enumerate its own placeholders.
                if ((directory + Path.DirectorySeparatorChar).Equals(rootFull, StringComparison.OrdinalIgnoreCase)) continue;
                var name = Path.GetFileName(directory);
                // A directory's placeholder is created before its children are queued, so every
                // child is later placed inside an existing placeholder directory.
                CreatePlaceholder(placeholder, name, "local:" + Path.GetRelativePath(sourcePath, directory).Replace('\\', '/'), 0, true, Directory.GetLastWriteTimeUtc(directory));
                queue.Enqueue((directory, Path.Combine(placeholder, name))); count++;
            }
            foreach (var file in Directory.EnumerateFiles(source))
            {
                var info = new FileInfo(file);
                CreatePlaceholder(placeholder, info.Name, "local:" + Path.GetRelativePath(sourcePath, file).Replace('\\', '/'), info.Length, false, info.LastWriteTimeUtc); count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Drops items that lack an id or a path, then sorts them by slash count with directories first
    /// at equal depth, so "a" (no slash) is placed before "a/b.txt" (one slash). Without this
    /// order, CreatePlaceholder would create the missing parent as an ordinary directory. Items
    /// skipped by the checks below are not counted.
    /// </summary>
    internal static int SeedFromBroker(string rootPath, BrokerClient broker)
    {
        if (!Directory.Exists(rootPath)) throw new DirectoryNotFoundException("A raiz do TelveFen não existe.");
        var manifest = broker.Manifest();
        var items = manifest.Items.Where(item => !string.IsNullOrWhiteSpace(item.Id) && !string.IsNullOrWhiteSpace(item.RelativePath))
            .OrderBy(item => item.RelativePath.Count(character => character == '/')).ThenByDescending(item => item.IsDirectory).ToArray();
        var count = 0;
        foreach (var item in items)
        {
            var relative = item.RelativePath.Trim('/', '\\').Replace('\\', '/');
            // Items with any empty, "." or ".." segment are skipped, for example "a//b" or "../x".
            if (relative.Split('/').Any(part => part is "" or "." or "..")) continue;
            var parent = Path.GetDirectoryName(relative.Replace('/', Path.DirectorySeparatorChar)) ?? string.Empty;
            var placeholder = Path.GetFullPath(Path.Combine(rootPath, parent));
            var rootFull = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The resolved parent must equal the root or lie beneath it, compared segment-wise
            // through the trailing separator.
            if (!placeholder.Equals(Path.GetFullPath(rootPath), StringComparison.OrdinalIgnoreCase) && !placeholder.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) continue;
            // A missing modification time falls back to the current UTC time. The broker id, not
            // the path, becomes the identity, so later fetches ask the broker by id.
            CreatePlaceholder(placeholder, Path.GetFileName(relative), "remote:" + item.Id, item.Size, item.IsDirectory, item.ModifiedAt?.UtcDateTime ?? DateTime.UtcNow); count++;
        }
        return count;
    }

    /// <summary>
    /// Creates one placeholder named name inside basePath, creating basePath first if needed. The
    /// identity is stored as UTF-8 bytes and is what FetchData receives back as FileIdentity.
    /// </summary>
    private static unsafe void CreatePlaceholder(string basePath, string name, string identity, long size, bool directory, DateTime modifiedUtc)
    {
        Directory.CreateDirectory(basePath);
        var bytes = Encoding.UTF8.GetBytes(identity);
        fixed (char* namePtr = name)
        fixed (byte* identityPtr = bytes)
        {
            // All four timestamps take this one value, as a UTC FILETIME.
            var time = modifiedUtc.ToFileTimeUtc();
            // Every placeholder is marked in sync. Directories also disable on-demand population
            // because seeding creates their contents itself.
            var info = new CF_PLACEHOLDER_CREATE_INFO
            {
                RelativeFileName = namePtr,
                FsMetadata = new CF_FS_METADATA
                {
                    BasicInfo = new FILE_BASIC_INFO { CreationTime = time, LastAccessTime = time, LastWriteTime = time, ChangeTime = time, FileAttributes = directory ? (uint)FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_DIRECTORY : (uint)FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL },
                    FileSize = size
                },
                FileIdentity = identityPtr,
                FileIdentityLength = (uint)bytes.Length,
                Flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC | (directory ? CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION : CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_NONE)
            };
            var result = PInvoke.CfCreatePlaceholders(basePath, new[] { info }, CF_CREATE_FLAGS.CF_CREATE_FLAG_STOP_ON_ERROR, out _);
            // One HRESULT value is tolerated and every other failure throws; with a single entry
            // and CF_CREATE_FLAG_STOP_ON_ERROR, the result reflects that entry.
            if (result.Failed && result.Value != unchecked((int)0x800700b7))
                result.ThrowOnFailure();
        }
    }

    internal static CloudFilesProvider Connect(string rootPath, string sourcePath)
    {
        if (!Directory.Exists(sourcePath)) throw new DirectoryNotFoundException("A pasta de origem não existe.");
        sourceRoot = Path.GetFullPath(sourcePath);
        brokerSource = null;
        return ConnectCore(rootPath);
    }

    /// <summary>
    /// Dispose later disposes this broker, so the provider owns it for the lifetime of the
    /// connection.
    /// </summary>
    internal static CloudFilesProvider Connect(string rootPath, BrokerClient broker)
    {
        sourceRoot = string.Empty;
        brokerSource = broker;
        return ConnectCore(rootPath);
    }

    /// <summary>
    /// Registers the fetch and cancel callbacks, with the NONE entry ending the table, and asks for
    /// full file paths while blocking implicit hydration by this process itself. The connection key
    /// is written straight into the new instance, and connected is set only after a successful
    /// call, so a failed connect throws before any instance is returned.
    /// </summary>
    private static unsafe CloudFilesProvider ConnectCore(string rootPath)
    {
        var callbacks = new CF_CALLBACK_REGISTRATION[]
        {
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA, Callback = FetchDataCallback },
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA, Callback = CancelFetchDataCallback },
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE, Callback = null }
        };
        var provider = new CloudFilesProvider();
        PInvoke.CfConnectSyncRoot(rootPath, callbacks, null, CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH | CF_CONNECT_FLAGS.CF_CONNECT_FLAG_BLOCK_SELF_IMPLICIT_HYDRATION, out provider.connectionKey).ThrowOnFailure();
        provider.connected = true;
        return provider;
    }

    /// <summary>
    /// Serves one hydration request: the identity selects a local file or a broker id, the range is
    /// clamped to the file size, and data is sent in chunks at advancing offsets. A shortfall or an
    /// exception reports a range as failed through CompleteWithError, and the finally block
    /// unregisters and disposes the request's token on every path.
    /// </summary>
    private static unsafe void FetchData(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parameters)
    {
        var cancellation = new CancellationTokenSource();
        Fetches[info->RequestKey] = cancellation;
        try
        {
            var identity = Encoding.UTF8.GetString(new ReadOnlySpan<byte>(info->FileIdentity, checked((int)info->FileIdentityLength)));
            var offset = parameters->FetchData.RequiredFileOffset;
            var request = parameters->FetchData.RequiredLength;
            // Example: FileSize 3,000,000, offset 2,500,000 and RequiredLength 1,000,000 give
            // length 500,000, served as one chunk; an offset past the end makes length negative
            // and the request fails.
            var length = Math.Min(request, info->FileSize - offset);
            if (offset < 0 || length < 0) { CompleteWithError(info, Math.Max(0, offset), Math.Max(0, request)); return; }
            var transferred = 0L;
            while (transferred < length && !cancellation.IsCancellationRequested)
            {
                // For a length of 2,500,000 the chunks are 1,048,576, 1,048,576 and then 402,848
                // bytes.
                var chunkLength = checked((int)Math.Min(1024 * 1024, length - transferred));
                byte[] chunk;
                if (identity.StartsWith("local:", StringComparison.Ordinal))
                {
                    var relative = identity["local:".Length..].Replace('/', Path.DirectorySeparatorChar);
                    var source = Path.GetFullPath(Path.Combine(sourceRoot, relative));
                    var sourceBase = sourceRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    // The resolved path must stay under sourceRoot, so an identity whose ".."
                    // segments escape it is handled as a missing file.
                    if (!source.StartsWith(sourceBase, StringComparison.OrdinalIgnoreCase) || !File.Exists(source)) throw new FileNotFoundException();
                    chunk = new byte[chunkLength];
                    // The file is reopened for each chunk with read/write sharing, so a source
                    // that is open for writing elsewhere can still be read.
                    using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    stream.Position = offset + transferred;
                    var bytesRead = stream.Read(chunk, 0, chunkLength);
                    if (bytesRead != chunk.Length) chunk = chunk[..bytesRead];
                }
                else if (identity.StartsWith("remote:", StringComparison.Ordinal) && brokerSource is not null)
                {
                    chunk = brokerSource.Read(identity["remote:".Length..], offset + transferred, chunkLength);
                }
                else throw new InvalidOperationException("Origem do placeholder inválida.");
                // An empty chunk, such as one read from a source shorter than the placeholder
                // size, ends the loop, and the check below reports the rest.
                if (chunk.Length == 0) break;
                fixed (byte* payload = chunk) ExecuteTransfer(info, payload, offset + transferred, chunk.Length, true);
                transferred += chunk.Length;
            }
            // This check also covers cancellation: stopping early leaves transferred below length,
            // so the untransferred tail is completed as an error.
            if (transferred != length) CompleteWithError(info, offset + transferred, length - transferred);
        }
        catch
        {
            // On an exception, the whole originally requested range is reported as failed, not
            // only the untransferred part.
            CompleteWithError(info, parameters->FetchData.RequiredFileOffset, parameters->FetchData.RequiredLength);
        }
        finally { Fetches.TryRemove(info->RequestKey, out _); cancellation.Dispose(); }
    }

    /// <summary>
    /// A request with no registered token, such as one that has already finished, is ignored.
    /// </summary>
    private static unsafe void CancelFetchData(CF_CALLBACK_INFO* info, CF_CALLBACK_PARAMETERS* parameters)
    {
        // The fetch loop sees the token between chunks; the fetch may end and dispose it meanwhile.
        if (Fetches.TryGetValue(info->RequestKey, out var cancellation))
            try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Reports a range as failed by calling ExecuteTransfer with a null buffer and false instead of
    /// true. Its own exceptions are swallowed because it runs from catch blocks and error paths.
    /// </summary>
    private static unsafe void CompleteWithError(CF_CALLBACK_INFO* info, long offset, long length)
    {
        try { ExecuteTransfer(info, null, offset, length, false); } catch { }
    }

    /// <summary>
    /// Disconnects the sync root, then disposes and clears the shared broker. Because the broker
    /// field is static, it belongs to whichever Connect ran last.
    /// </summary>
    public void Dispose()
    {
        if (!connected) return;
        PInvoke.CfDisconnectSyncRoot(connectionKey);
        brokerSource?.Dispose();
        brokerSource = null;
        connected = false;
    }
}
