using System;

namespace Quariro.Agent.Core.Time;

/// <summary>
/// Countdown anchored to the agent's own clock, so that moving the system time
/// back does not add time. Elapsed time is the larger of the monotonic and the
/// wall-clock reading.
/// </summary>
public sealed record AnchoredTimer(
    DateTimeOffset StartWall,
    long StartMonotonicMs,
    TimeSpan Duration)
{
    public static AnchoredTimer Start(IAgentClock clock, TimeSpan duration) =>
        new(clock.WallNow, clock.MonotonicMs, duration);

    /// <summary>Restores a timer for a fresh agent process. Elapsed time is
    /// not observable across a restart, so the monotonic anchor takes the
    /// current reading.</summary>
    public static AnchoredTimer Restore(IAgentClock clock, DateTimeOffset startWall, TimeSpan duration) =>
        new(startWall, clock.MonotonicMs, duration);

    /// <summary>
    /// Restores a timer from saved state. A start that lies further in the
    /// future than the tolerance is not trusted: the timer is re-anchored so
    /// that it expired one second ago.
    /// </summary>
    public static AnchoredTimer RestoreBounded(
        IAgentClock clock, DateTimeOffset startWall, TimeSpan duration, TimeSpan tolerance)
    {
        var now = clock.WallNow;
        // A start in the past, or no more than the tolerance ahead, is kept: 30 s ahead with a 60
        // s tolerance restores as saved.
        if (startWall - now <= tolerance)
            return Restore(clock, startWall, duration);

        // The start goes back by the duration plus one second, so a 60-minute timer restores 61
        // minutes old with nothing left.
        return new AnchoredTimer(
            now - duration - TimeSpan.FromSeconds(1),
            clock.MonotonicMs,
            duration);
    }

    public TimeSpan Remaining(IAgentClock clock)
    {
        var monotonicElapsed = TimeSpan.FromMilliseconds(clock.MonotonicMs - StartMonotonicMs);
        var wallElapsed = clock.WallNow - StartWall;
        // Prefer whichever is larger: a backwards clock move must not refund
        // time, and normally the two agree.
        var elapsed = monotonicElapsed > wallElapsed ? monotonicElapsed : wallElapsed;
        // A start slightly in the future gives negative wall time. Clamping keeps the full
        // duration instead of extending it.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;

        var remaining = Duration - elapsed;
        return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
    }

    /// <summary>
    /// A zero-duration timer is never running.
    /// </summary>
    public bool IsRunning(IAgentClock clock) => Remaining(clock) > TimeSpan.Zero;
}
