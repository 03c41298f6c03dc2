/*
 * A synchronous HTTP client for a broker on the local machine, authenticating every request with a
 * bearer token and a 55-second timeout. Create checks the address and token, then the constructor
 * refuses anything but plain HTTP on a loopback host. Manifest fetches the item list, and Read
 * fetches a byte range of one item's content.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace TelveFen.Provider;

internal sealed class BrokerClient : IDisposable
{
    private readonly HttpClient client;

    private BrokerClient(Uri baseAddress, string token)
    {
        // Both conditions must hold, so an HTTPS address is rejected even on loopback.
        if (!baseAddress.IsLoopback || baseAddress.Scheme != Uri.UriSchemeHttp)
        {
            throw new ArgumentException("O broker do desktop deve usar HTTP local (127.0.0.1).", nameof(baseAddress));
        }
        client = new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(55) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    internal static BrokerClient Create(string? address, string? token)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)) throw new ArgumentException("Informe --broker <url local>.");
        // Null, whitespace-only or tokens shorter than 32 characters are refused before any client
        // is built.
        if (string.IsNullOrWhiteSpace(token) || token.Length < 32) throw new ArgumentException("Informe um --token local seguro.");
        return new BrokerClient(uri, token);
    }

    internal BrokerManifest Manifest()
    {
        using HttpResponseMessage response = client.GetAsync("v1/manifest").GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        // A body of JSON null deserializes to null and is turned into an exception here.
        return response.Content.ReadFromJsonAsync<BrokerManifest>(JsonDefaults.Options).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("O broker retornou um manifesto vazio.");
    }

    internal byte[] Read(string itemId, long offset, int length)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, "v1/items/" + Uri.EscapeDataString(itemId) + "/content");
        // The range end is inclusive, so offset 100 with length 10 asks for bytes 100 to 109.
        request.Headers.Range = new RangeHeaderValue(offset, offset + length - 1);
        using HttpResponseMessage response = client.Send(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        using Stream stream = response.Content.ReadAsStream();
        byte[] buffer = new byte[length];
        int total = 0;
        // A single Read may return fewer bytes than asked, so reading repeats until the buffer is
        // full or the stream ends.
        while (total < length)
        {
            int read = stream.Read(buffer, total, length - total);
            if (read == 0) break;
            total += read;
        }
        // On a short response the result is trimmed: asking for 10 bytes and getting 6 returns a
        // 6-byte array.
        return total == buffer.Length ? buffer : buffer[..total];
    }

    public void Dispose() => client.Dispose();
}

internal sealed record BrokerManifest(string Root, DateTimeOffset GeneratedAt, BrokerItem[] Items);
internal sealed record BrokerItem(string Id, string RelativePath, string Name, long Size, DateTimeOffset? ModifiedAt,
    string Etag, string Checksum, string MimeType, bool IsDirectory, string WebUrl);
