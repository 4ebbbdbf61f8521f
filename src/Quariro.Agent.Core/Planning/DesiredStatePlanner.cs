using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Core.Planning;

/// <summary>
/// Derives what the device must do at a given instant from the last server
/// instruction, with no input and no I/O. The result is a pure function of
/// (anchor, now): applying it twice before the next message changes nothing.
///
/// Elapsed time is the larger of the monotonic and the wall-clock figures, and
/// never negative, so a backward clock movement cannot take time back.
/// </summary>
public static class DesiredStatePlanner
{
    /// <summary>
    /// Time that passed since the anchor: the larger of the monotonic clock's
    /// and the wall clock's elapsed figures. A backward wall-clock movement
    /// adds nothing. Always zero or more.
    /// </summary>
    public static TimeSpan Elapsed(StateAnchor anchor, long monotonicMs, DateTimeOffset wall)
    {
        // Monotonic milliseconds since the anchor. For example, an anchor at 10,000 and now at
        // 13,500 gives 3.5 seconds.
        var byClock = TimeSpan.FromMilliseconds(monotonicMs - anchor.MonotonicMs);
        var byWall = wall - anchor.Wall;

        // If the wall clock was set back two minutes, byWall is negative and the monotonic figure
        // wins, so no time is lost.
        var longest = byClock > byWall ? byClock : byWall;
        // Both figures can be negative when the readings come from before the anchor; zero is the
        // floor.
        return longest < TimeSpan.Zero ? TimeSpan.Zero : longest;
    }

    /// <summary>The server's notion of now, estimated from time that passed.</summary>
    public static DateTimeOffset ServerNow(StateAnchor anchor, long monotonicMs, DateTimeOffset wall) =>
        anchor.ServerNow + Elapsed(anchor, monotonicMs, wall);

    /// <summary>
    /// Released and Locked ignore time entirely. Only Unlocked with a LockAt counts down toward a
    /// lock.
    /// </summary>
    public static Plan Plan(StateAnchor anchor, long monotonicMs, DateTimeOffset wall)
    {
        var state = anchor.State;

        if (state.Mode == DesiredMode.Released)
        {
            return new Plan(
                PlannedAction.Release,
                TimeUp: false,
                LockIn: null,
                WarnIn: null);
        }

        if (state.Mode == DesiredMode.Locked)
        {
            return new Plan(
                PlannedAction.Lock,
                TimeUp: false,
                LockIn: null,
                WarnIn: null);
        }

        if (state.Mode != DesiredMode.Unlocked)
        {
            // Any mode this planner does not know: lock is the safe default.
            return new Plan(
                PlannedAction.Lock,
                TimeUp: false,
                LockIn: null,
                WarnIn: null);
        }

        // Server time is worked out only here, since no other mode depends on it.
        var serverNow = ServerNow(anchor, monotonicMs, wall);

        if (state.LockAt is not { } lockAt)
        {
            return new Plan(
                PlannedAction.Unlock,
                TimeUp: false,
                LockIn: null,
                WarnIn: null);
        }

        // For example, with lockAt at 12:00:00 and serverNow at 11:58:30, the grace is 90 seconds.
        var grace = lockAt - serverNow;

        // Exactly zero counts as expired: lock, mark the time as up, and report a zero LockIn.
        if (grace <= TimeSpan.Zero)
        {
            return new Plan(
                PlannedAction.Lock,
                TimeUp: true,
                LockIn: TimeSpan.Zero,
                WarnIn: null);
        }

        // WarnIn is the time until WarnAt, floored at zero once WarnAt has passed. It is
        // null when the state has no WarnAt.
        return new Plan(
            PlannedAction.Unlock,
            TimeUp: false,
            LockIn: grace,
            WarnIn: state.WarnAt is { } warnAt ? Max(warnAt - serverNow, TimeSpan.Zero) : null);
    }

    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
}
