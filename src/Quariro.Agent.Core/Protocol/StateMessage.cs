using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quariro.Agent.Core.Protocol;

/// <summary>
/// Immutable models for the Quariro wire protocol.
/// </summary>
public sealed record DesiredState(
    DesiredMode Mode,
    DateTimeOffset? LockAt,
    DateTimeOffset? WarnAt,
    int? SpeedLimitKbps);

/// <summary>
/// LoungeName is the only member here that may be null; DeviceName and Locale are declared
/// non-nullable.
/// </summary>
public sealed record DisplayInfo(string? LoungeName, string DeviceName, string Locale);

/// <summary>The full desired-state message.</summary>
public sealed record StateMessage(
    string Version,
    long Seq,
    DesiredState Desired,
    DisplayInfo Display,
    DateTimeOffset ServerNow);

/// <summary>Payload of the "pong" ack event.</summary>
public sealed record PongMessage(DateTimeOffset ServerNow, string? MinAgentVersion);

/// <summary>Payload of an inbound "command" (power request).</summary>
public sealed record CommandMessage(
    string CommandId,
    string Name,
    DateTimeOffset IssuedAt,
    int TtlSec,
    bool Force);
