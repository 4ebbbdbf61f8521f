namespace Quariro.Agent.Core.Planning;

/// <summary>
/// Watches wall clock against a high-water mark and flags backward
/// jumps beyond a tolerance. On a jump, callers should ignore wall-derived
/// planning for a safety window.
/// </summary>
public sealed class ClockGuard
{
    public static readonly TimeSpan DefaultTolerance = TimeSpan.FromMinutes(5);

    private readonly TimeSpan _tolerance;

    public ClockGuard(DateTimeOffset highWater, TimeSpan? tolerance = default)
    {
        HighWater = highWater;
        _tolerance = tolerance ?? DefaultTolerance;
    }

    public DateTimeOffset HighWater { get; private set; }

    /// <summary>
    /// Observes current wall time. Returns true if a jump backward of more than
    /// the tolerance is detected (callers should skip planning for a safety window).
    /// High-water mark advances on forward time progression.
    /// </summary>
    public bool Observe(DateTimeOffset wall)
    {
        // With the default 5 minutes and HighWater at 12:00, a wall time of 11:56 passes and 11:54
        // flags a jump.
        if (wall < HighWater - _tolerance) return true;   // jump backward
        // HighWater only moves forward and does not move on a flagged jump, so flags repeat until
        // Reset or the wall returns within tolerance.
        if (wall > HighWater) HighWater = wall;
        return false;
    }

    /// <summary>
    /// Reset may move HighWater backwards, taking the given wall time as the new baseline.
    /// </summary>
    public void Reset(DateTimeOffset wall) => HighWater = wall;
}
