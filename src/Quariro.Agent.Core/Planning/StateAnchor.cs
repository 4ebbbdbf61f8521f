using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Core.Planning;

/// <summary>
/// Anchors monotonic time to a server event. Holds the last accepted state
/// and planning timestamps.
/// </summary>
public sealed record StateAnchor(
    DesiredState State,
    DateTimeOffset ServerNow,
    long MonotonicMs,
    DateTimeOffset Wall);
