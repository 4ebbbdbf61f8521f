namespace Quariro.Agent.Core.Net;

/// <summary>
/// How the agent tries to get its connection back after it closes.
/// </summary>
public enum ReconnectMode
{
    Never,
    After60Seconds,
    Backoff,
    Jitter,
    Now
}
