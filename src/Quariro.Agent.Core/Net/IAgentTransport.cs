namespace Quariro.Agent.Core.Net;

/// <summary>
/// The Socket.IO client behind product traffic. Event names from docs/agent-protocol.md; "ping" and
/// "pong" are transport-owned and never spelled here.
/// </summary>
public interface IAgentTransport : IAsyncDisposable
{
    event Action<string>? StateReceived;        // id: acknowledged, then applied
    event Action<string>? SessionReceived;
    event Action<string>? CommandReceived;
    event Action<string>? PongReceived;
    event Action<string>? EmergencyHashesReceived; // id: the six hashes, acknowledged the same way
    event Action<string>? StopPasswordReceived;
    /// <summary>
    /// Resume and Revoked carry no payload; every other inbound event passes its raw string body.
    /// </summary>
    event Action? ResumeReceived;
    event Action<string>? StopAckReceived;
    event Action<string>? RotateReceived;
    event Action<string>? ByeReceived;
    event Action? RevokedReceived;              // compatibility alias of the 4401 close
    /// <summary>
    /// Carries no reason; the reason for a close arrives through the other events.
    /// </summary>
    event Action? Disconnected;
    Task ConnectAsync(string token, string installId, CancellationToken cancellation);
    Task SendAsync(string eventName, object payload);
}
