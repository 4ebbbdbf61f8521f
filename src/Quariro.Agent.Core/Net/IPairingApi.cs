namespace Quariro.Agent.Core.Net;

/// <summary>
/// Where a pairing claim stands on the server.
/// </summary>
public enum ClaimStatus { Pending, Paired, Invalid }

/// <summary>
/// The pairing endpoints: asking for a code to show, then polling whether it was claimed.
/// Every caller here is unauthenticated.
/// </summary>
public interface IPairingApi
{
    Task<PairingRequestResult> RequestAsync(string platform, string agentVersion, string installId, string hostname, CancellationToken cancellation);
    /// <summary>
    /// Pending means unclaimed so far, so poll again. Invalid means this code will not pair.
    /// </summary>
    Task<ClaimStatus> ClaimAsync(string code, string installId, string claimSecret, CancellationToken cancellation);
}
