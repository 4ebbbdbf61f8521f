/*
 * Implements IAgentClock with UTC wall time and a Stopwatch-based millisecond count.
 */
using System;
using System.Diagnostics;

namespace Quariro.Agent.Core.Time;

public sealed class SystemAgentClock : IAgentClock
{
    public DateTimeOffset WallNow => DateTimeOffset.UtcNow;

    /// <summary>
    /// Multiplying before dividing keeps millisecond precision instead of truncating to whole
    /// seconds.
    /// </summary>
    public long MonotonicMs =>
        Stopwatch.GetTimestamp() * 1_000L / Stopwatch.Frequency;
}
