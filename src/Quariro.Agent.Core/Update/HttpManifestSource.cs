/*
 * Fetches the update manifest over HTTP and returns its raw body bytes with the signature list
 * parsed from a response header, or null when anything is missing or malformed. FetchAsync
 * authenticates with the stored token, install id and agent version. It then requires a 200
 * response and the signature header before reading the body. ReadBounded enforces the size cap
 * while streaming, and ParseSignatures runs only after the payload was read successfully.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Quariro.Agent.Core.Infrastructure;

namespace Quariro.Agent.Core.Update;

public sealed class HttpManifestSource : IManifestSource
{
    public const int MaxManifestBytes = 64 * 1024;
    private const int MaxSignatureHeaderChars = 16 * 1024;
    private readonly HttpClient _http;
    private readonly ICredentialStore _credentials;
    private readonly string _agentVersion;

    public HttpManifestSource(HttpClient http, ICredentialStore credentials, string agentVersion)
    {
        _http = http;
        _credentials = credentials;
        _agentVersion = agentVersion;
    }

    public async Task<RawManifest?> FetchAsync(CancellationToken cancellation)
    {
        var token = _credentials.Token;
        // Without a token no request is sent at all.
        if (token is null) return null;

        using var request = new HttpRequestMessage(HttpMethod.Get, "api/agent/v1/update-manifest");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("X-Install-Id", _credentials.InstallId);
        request.Headers.Add("X-Agent-Version", _agentVersion);
        // Network, cancellation, base64 and JSON errors all become null, so callers see a single
        // failure shape; other exception types still propagate.
        try
        {
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            // Any status other than 200, including other 2xx codes, yields null.
            if (response.StatusCode != System.Net.HttpStatusCode.OK) return null;
            if (!response.Headers.TryGetValues("X-Manifest-Signatures", out var values)) return null;
            var header = values.FirstOrDefault();
            // The length cap is checked before base64 decoding, which bounds the decode and parse
            // work.
            if (string.IsNullOrEmpty(header) || header.Length > MaxSignatureHeaderChars) return null;

            var payload = await ReadBounded(response, cancellation);
            var signatures = payload is null ? null : ParseSignatures(header);
            return signatures is null ? null : new RawManifest(payload!, signatures);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or FormatException or JsonException)
        {
            return null;
        }
    }

    private static async Task<byte[]?> ReadBounded(HttpResponseMessage response, CancellationToken cancellation)
    {
        int read;
        var length = response.Content.Headers.ContentLength;
        // A missing Content-Length is null, and null > 65536 is false, so the streaming check
        // below still applies.
        if (length > MaxManifestBytes) return null;
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation);
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        while ((read = await stream.ReadAsync(chunk, cancellation)) > 0)
        {
            // The check runs before writing: with 63,000 bytes buffered, a 4,096-byte chunk makes
            // 67,096 > 65,536 and rejects, while a body of exactly 65,536 bytes is accepted.
            if (buffer.Length + read > MaxManifestBytes) return null;
            buffer.Write(chunk, 0, read);
        }
        return buffer.Length == 0 ? null : buffer.ToArray();
    }

    private static List<ManifestSignature>? ParseSignatures(string base64)
    {
        // JSON-DOM для крошечного представителя заголовка: плоский источник, не граф домена.
        using var document = JsonDocument.Parse(Convert.FromBase64String(base64));
        // Only an array of 1 to 4 entries is accepted.
        if (document.RootElement.ValueKind != JsonValueKind.Array
            || document.RootElement.GetArrayLength() is > 4 or 0)
            return null;
        var signatures = new List<ManifestSignature>();
        foreach (var element in document.RootElement.EnumerateArray())
        {
            // One malformed entry rejects the whole list rather than being skipped; duplicate
            // keyIds are kept as they are.
            if (element.ValueKind != JsonValueKind.Object) return null;
            if (!element.TryGetProperty("keyId", out var key) || key.ValueKind != JsonValueKind.String)
                return null;
            if (!element.TryGetProperty("signature", out var signature) || signature.ValueKind != JsonValueKind.String)
                return null;
            signatures.Add(new ManifestSignature(key.GetString()!, signature.GetString()!));
        }
        return signatures;
    }
}
