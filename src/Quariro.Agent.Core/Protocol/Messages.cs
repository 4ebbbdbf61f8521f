/*
 * Immutable positional records carrying protocol payloads for acknowledgements, command outcomes,
 * agent events, token rotation and emergency hashes; records give value equality and hold no
 * behavior.
 */
using System;
using System.Collections.Generic;

namespace Quariro.Agent.Core.Protocol;

public sealed record AckMessage(string Version, long Seq, DateTimeOffset AppliedAt, string Reason);

public sealed record CommandAckMessage(string CommandId, string Outcome);

public sealed record AgentEventMessage(string Kind);

public sealed record EmergencyUsedMessage(long Index);

public sealed record RotateMessage(string Token);

public sealed record RotateAckMessage(string TokenHashPrefix);

public sealed record EmergencyHashesMessage(long FromIndex, IReadOnlyList<string> Hashes);
