using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Quariro.Agent.Core.Infrastructure;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Time;

namespace Quariro.Agent.Core.Net;

/// <summary>What the pairing endpoint reports.</summary>
public sealed record PairingRequestResult(string Code, DateTimeOffset ExpiresAt);

/// <summary>
/// Speaks the agent pairing routes: the request's answer arrives wrapped in
/// a data object, and the claim route's answers are the HTTP status itself
/// (404 invalid, 202 pending, any other success paired), not a body field.
/// </summary>
public sealed class HttpPairingApi : IPairingApi
{
    /// <summary>
    /// Web defaults give camelCase property names, so the anonymous bodies go out as platform,
    /// agentVersion, installId and so on.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    public HttpPairingApi(HttpClient http) => _http = http;

    public async Task<PairingRequestResult> RequestAsync(
        string platform, string agentVersion, string installId, string hostname,
        CancellationToken cancellation)
    {
        using var response = await _http.PostAsJsonAsync(
            "api/agent/v1/pair/request",
            new { platform, agentVersion, installId, hostname },
            Json, cancellation);

        // A non-success status throws HttpRequestException, which RunAsync treats as transient and
        // retries.
        response.EnsureSuccessStatusCode();

        var body = await response.Content.ReadAsStreamAsync(cancellation);
        using var document = await JsonDocument.ParseAsync(body, cancellationToken: cancellation);
        // A missing field throws here, and RunAsync does not treat that as transient.
        var data = document.RootElement.GetProperty("data");

        return new PairingRequestResult(
            data.GetProperty("code").GetString()!,
            data.GetProperty("expiresAt").GetDateTimeOffset());
    }

    public async Task<ClaimStatus> ClaimAsync(
        string code, string installId, string claimSecret, CancellationToken cancellation)
    {
        using var response = await _http.PostAsJsonAsync(
            "api/agent/v1/pair/claim",
            new { code, installId, claimSecret },
            Json, cancellation);

        // Checked before EnsureSuccessStatusCode, which would otherwise throw on 404.
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound)
        {
            return ClaimStatus.Invalid;
        }

        response.EnsureSuccessStatusCode();

        // 202 means pending; any other 2xx means paired.
        return response.StatusCode is System.Net.HttpStatusCode.Accepted
            ? ClaimStatus.Pending
            : ClaimStatus.Paired;
    }
}

/// <summary>
/// The code-and-claim flow: request a pairing code, show it for at most
/// 10 minutes while polling the claim, and store the claim secret as the
/// credential once the server reports the device paired.
///
/// An expired or invalid code is discarded and a fresh one requested.
/// </summary>
public sealed class PairingFlow
{
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    private readonly IPairingApi _api;
    private readonly ICredentialStore _credentials;
    private readonly IAgentClock _clock;
    private readonly string _agentVersion;
    private readonly string _hostname;
    private readonly TimeSpan _pollEvery;
    private readonly Action? _onLinked;

    public PairingFlow(
        IPairingApi api,
        ICredentialStore credentials,
        IAgentClock clock,
        string agentVersion,
        string hostname,
        TimeSpan? pollEvery = null,
        Action? onLinked = null)
    {
        _onLinked = onLinked;
        _api = api;
        _credentials = credentials;
        _clock = clock;
        _agentVersion = agentVersion;
        _hostname = hostname;
        _pollEvery = pollEvery ?? TimeSpan.FromSeconds(3);
    }

    /// <summary>
    /// Holds the code on screen and polls until the server links this
    /// device. Returns when it has a token, or when cancelled.
    /// </summary>
    public async Task RunAsync(IPairingScreen screen, CancellationToken cancellation)
    {
        PairingRequestResult? request = null;
        // One secret serves every code requested, because it becomes the token once paired.
        var secret = _credentials.GetOrCreateClaimSecret();
        var installId = _credentials.InstallId;

        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                request = await _api.RequestAsync(ProtocolInfo.Platform, _agentVersion, installId, _hostname, cancellation);
            }
            catch (Exception exception) when (IsTransient(exception, cancellation))
            {
                // No code yet and no countdown to show: back off and ask again
                // rather than drawing a zero-second timer over nothing.
                if (!await Pause(cancellation))
                {
                    return;
                }

                continue;
            }

            screen.ShowCode(request.Code, _hostname);

            // The code's lifetime is measured on the monotonic clock.
            var deadline = _clock.MonotonicMs + (long)CodeLifetime.TotalMilliseconds;

            while (_clock.MonotonicMs < deadline)
            {
                // The pause comes before each poll, so the first claim goes out one interval after
                // the code is shown.
                if (!await Pause(cancellation))
                {
                    return;
                }

                ClaimStatus status;

                try
                {
                    status = await _api.ClaimAsync(request.Code, installId, secret, cancellation);
                }
                catch (Exception exception) when (IsTransient(exception, cancellation))
                {
                    // A transient claim failure keeps the same code and the same deadline.
                    continue;
                }

                if (status == ClaimStatus.Paired)
                {
                    // The callback runs before the token is stored.
                    _onLinked?.Invoke();

                    // Paired: the claim secret becomes the stored credential.
                    _credentials.SetToken(secret);
                    screen.ShowLinked();
                    return;
                }

                if (status == ClaimStatus.Invalid)
                {
                    // Expired or cancelled: discard it and ask for a new one.
                    break;
                }
            }

            // Past its lifetime without a pairing (or the server invalidated it
            // outright): never keep polling a dead code.
            request = null;
        }
    }

    private static bool IsTransient(Exception exception, CancellationToken stop) =>
        exception is HttpRequestException || (exception is OperationCanceledException && !stop.IsCancellationRequested);

    private async Task<bool> Pause(CancellationToken cancellation)
    {
        try
        {
            await Task.Delay(_pollEvery, cancellation);
            return true;
        }
        catch (OperationCanceledException)
        {
            // False only when the caller cancelled.
            return false;
        }
    }
}
