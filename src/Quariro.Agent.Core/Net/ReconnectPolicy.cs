namespace Quariro.Agent.Core.Net;

/// <summary>How the next connection is scheduled after a close.</summary>
public enum ReconnectMode
{
    /// <summary>Exponential backoff with full jitter.</summary>
    Backoff,

    /// <summary>Never: the device was revoked.</summary>
    Never,

    /// <summary>A fixed 60 seconds: a second session replaced this one.</summary>
    After60Seconds,

    /// <summary>At once: a silent close.</summary>
    Now,

    /// <summary>Jitter over 30 seconds: a clean shutdown.</summary>
    Jitter,
}

/// <summary>
/// Connection timing, and nothing else. It never reads a clock: the caller
/// owns time and random sampling, so any schedule can be reproduced exactly.
/// </summary>
public static class ReconnectPolicy
{
    public static readonly TimeSpan Base = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan Cap = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan JitterWindow = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Exponential backoff with full jitter, capped at one minute. Attempt zero
    /// is the one right after a close, so the first retry is at most one second
    /// away, and the delay never grows without bound.
    /// </summary>
    /// <param name="unit">Uniform in [0, 1]; the jitter, sampled by the caller.</param>
    public static TimeSpan Backoff(int attempt, double unit)
    {
        // The clamp maps negative attempts to zero and keeps Pow finite. The one-minute cap is
        // reached from attempt 6 on, since 64 s exceeds it.
        var clamped = Math.Clamp(attempt, 0, 20);
        var capped = Math.Min(Cap.TotalMilliseconds, Base.TotalMilliseconds * Math.Pow(2, clamped));

        // For example, attempt 3 with unit 0.5 gives 8 s × 0.5 = 4 s.
        return TimeSpan.FromMilliseconds(capped * Math.Clamp(unit, 0, 1));
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Revoked" falls through to backoff.
    /// </summary>
    public static ReconnectMode For(string closeReason) => closeReason switch
    {
        // Pairing is gone; nothing will ever authenticate again.
        "revoked" => ReconnectMode.Never,

        // Another live session won; back off so the two do not trade seats.
        "replaced" => ReconnectMode.After60Seconds,

        // An invalid close: classic backoff.
        "invalid" => ReconnectMode.Backoff,

        // Clean maintenance shutdown: reconnect with jitter.
        "shutdown" => ReconnectMode.Jitter,

        // Silent close or ordinary network loss: try again at once.
        "silent" => ReconnectMode.Now,

        // Any reason this build has never heard of: classic backoff.
        _ => ReconnectMode.Backoff,
    };

    /// <summary>Null when nothing must ever follow (revoked credential).</summary>
    public static TimeSpan? Delay(string closeReason, int attempt, double unit) => For(closeReason) switch
    {
        ReconnectMode.Never => null,
        ReconnectMode.After60Seconds => TimeSpan.FromSeconds(60),
        ReconnectMode.Jitter => TimeSpan.FromMilliseconds(JitterWindow.TotalMilliseconds * Math.Clamp(unit, 0, 1)),
        ReconnectMode.Now => TimeSpan.Zero,
        _ => Backoff(attempt, unit),
    };
}
