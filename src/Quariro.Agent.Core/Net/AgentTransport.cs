namespace Quariro.Agent.Core.Net;

/// <summary>
/// Transport failure. Codes are stable and diagnostic; none may carry a token,
/// headers, a URL or any session content.
/// </summary>
public sealed class TransportException : Exception
{
    /// <summary>
    /// The code doubles as the message, so Message carries nothing but the code.
    /// </summary>
    public TransportException(string code, Exception? inner = null) : base(code, inner)
    {
        Code = code;
    }

    public string Code { get; }
}

/// <summary>
/// A transport that connects to nothing: every attempt fails with an ordinary
/// transport exception and the caller backs off, so the shell is inert rather
/// than faked. Its events are never raised.
/// </summary>
public sealed class OfflineTransport : IAgentTransport
{
    /// <summary>
    /// The accessors store nothing. Subscribing is accepted and has no effect.
    /// </summary>
    public event Action<string>? StateReceived { add { } remove { } }
    public event Action<string>? SessionReceived { add { } remove { } }
    public event Action<string>? CommandReceived { add { } remove { } }
    public event Action<string>? PongReceived { add { } remove { } }
    public event Action<string>? EmergencyHashesReceived { add { } remove { } }
    public event Action<string>? StopPasswordReceived { add { } remove { } }
    public event Action? ResumeReceived { add { } remove { } }
    public event Action<string>? StopAckReceived { add { } remove { } }
    public event Action<string>? RotateReceived { add { } remove { } }
    public event Action<string>? ByeReceived { add { } remove { } }
    public event Action? RevokedReceived { add { } remove { } }
    public event Action? Disconnected { add { } remove { } }

    /// <summary>
    /// The fault surfaces when the task is awaited, not at the call, which is where AgentHost
    /// catches it.
    /// </summary>
    public Task ConnectAsync(string token, string installId, CancellationToken cancellation) =>
        Task.FromException(new TransportException("unavailable"));

    public Task SendAsync(string eventName, object payload) =>
        Task.FromException(new TransportException("unavailable"));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
