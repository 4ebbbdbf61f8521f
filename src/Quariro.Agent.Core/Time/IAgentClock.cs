namespace Quariro.Agent.Core.Time;

/// <summary>
/// The device's wall clock and a monotonic counter in milliseconds.
/// </summary>
public interface IAgentClock
{
    DateTimeOffset WallNow { get; }
    /// <summary>
    /// Use MonotonicMs for elapsed time; WallNow can jump when the clock is changed.
    /// </summary>
    long MonotonicMs { get; }
}
