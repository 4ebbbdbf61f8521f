/*
 * Immutable records for the stop, password, acknowledgement and resume protocol messages.
 */
using System;
using System.Text.Json.Serialization;

namespace Quariro.Agent.Core.Protocol;

public sealed record StopPasswordMessage(long Version, string BranchHash, string DeviceHash);

public sealed record StopAckMessage(DateTimeOffset At);

/// <summary>
/// When Minutes is null, System.Text.Json leaves the property out of the written JSON instead of
/// writing null.
/// </summary>
public sealed record ProgramStoppedMessage(
    DateTimeOffset At,
    string Mode,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? Minutes);

public sealed record ProgramResumedMessage(DateTimeOffset At);
