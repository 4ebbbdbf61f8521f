/*
 * Snapshot of the active stop mode, its start time and pause minutes.
 */
using System;

namespace Quariro.Agent.Core.Emergency;

public sealed record StopStatus(StopMode Mode, DateTimeOffset? Since, int? Minutes)
{
	public static StopStatus None { get; } = new StopStatus(StopMode.None, null, null);
}
