using Quariro.Agent.Core.Planning;
using Quariro.Agent.Core.Time;

namespace Quariro.Agent.Core.Supervision;

/// <summary>
/// Watches the lock overlay in a desktop session and puts it back when it is gone.
/// </summary>
/// <remarks>
/// A separate, unprotected process can close the overlay, or end its process outright. What holds
/// is that this one can relaunch the overlay. When relaunching keeps failing while the screen is
/// meant to be locked, it falls back to the operating system's own lock screen.
///
/// The clock is injected so the failure window and the tamper throttling are tested without waiting.
/// </remarks>
public sealed class Supervisor
{
    /// <summary>
    /// The launcher may return null; that is not counted as a failure, and the next Tick tries
    /// again because _current stays null.
    /// </summary>
    private readonly IOverlayLauncher _launcher;
    private readonly ISessionLocker _locker;
    private readonly IAgentClock _clock;
    private readonly Func<PlannedAction?> _mode;
    private readonly Action _reportTamper;
    private readonly SupervisorOptions _options;

    private readonly object _gate = new();
    /// <summary>
    /// Monotonic times of recent launch failures. Only those inside FailureWindow are kept, so the
    /// queue length is the recent failure count.
    /// </summary>
    private readonly Queue<long> _failures = new();

    private IOverlayProcess? _current;
    private bool _stopped;
    /// <summary>
    /// Starting this far below zero makes the first check of now minus this value large without
    /// overflowing. The first tamper report therefore always goes out.
    /// </summary>
    private long _lastTamperReport = long.MinValue / 2;

    public Supervisor(
        IOverlayLauncher launcher,
        ISessionLocker locker,
        IAgentClock clock,
        Func<PlannedAction?> mode,
        Action reportTamper,
        SupervisorOptions? options = null)
    {
        _launcher = launcher;
        _locker = locker;
        _clock = clock;
        _mode = mode;
        _reportTamper = reportTamper;
        _options = options ?? new SupervisorOptions();
    }

    /// <summary>True while an overlay process is believed to be alive.</summary>
    public bool IsRunning => _current != null;

    /// <summary>How many times the operating system lock screen has been used as the fallback.</summary>
    public int FallbackCount { get; private set; }

    public void Start()
    {
        lock (_gate)
        {
            _stopped = false;
            Launch();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _stopped = true;
            // Kill runs under the gate, so the Exited it triggers finds _stopped set and does
            // nothing.
            _current?.Kill();
            _current = null;
        }
    }

    /// <summary>
    /// Called when the session changes: the overlay is relaunched at once, and ending the old one
    /// carries no failure penalty.
    /// </summary>
    public void OnSessionChange()
    {
        lock (_gate)
        {
            if (_stopped) return;

            // The old process's Exited arrives after _current has been replaced, so HandleExit
            // ignores it and records no failure.
            _current?.Kill();
            _current = null;
            Launch();
        }
    }

    /// <summary>One supervision pass: notice an exited process and bring it back.</summary>
    public void Tick()
    {
        lock (_gate)
        {
            if (_stopped) return;

            var process = _current;
            // An exit noticed here and the same exit raised through Exited both reach HandleExit.
            // The reference check lets only the first one count.
            if (process != null && process.HasExited)
            {
                HandleExit(process);
                return;
            }

            if (_current == null)
                Launch();
        }
    }

    // --- internals ---

    private void Launch()
    {
        IOverlayProcess? process;
        try
        {
            process = _launcher.Launch();
        }
        catch (Exception)
        {
            // Unable to start at all is a failure just like exiting at once.
            RecordFailure();
            return;
        }

        if (process == null) return;

        _current = process;
        // The handler captures this process, so a late event from a replaced overlay can be told
        // apart. OnExited takes the gate, so the handler may run on any thread.
        process.Exited += () => OnExited(process);
    }

    private void OnExited(IOverlayProcess process)
    {
        // Monitor locks are reentrant, so an Exited raised on the same thread during Launch does
        // not deadlock.
        lock (_gate) HandleExit(process);
    }

    private void HandleExit(IOverlayProcess process)
    {
        // Someone else may have replaced it in the meantime; an old process no longer matters.
        if (_stopped || !ReferenceEquals(_current, process)) return;

        _current = null;
        RecordFailure();
        Launch();
    }

    private void RecordFailure()
    {
        var now = _clock.MonotonicMs;

        _failures.Enqueue(now);
        // Entries older than the window are dropped. With a 60 s window and failures at 0, 30 and
        // 70 s, the one at 0 is dropped at 70 s, leaving a count of 2.
        while (_failures.Count > 0 && now - _failures.Peek() > _options.FailureWindow.TotalMilliseconds)
            _failures.Dequeue();

        // Every failure may report tamper, whatever the mode; only the throttle limits how often.
        ReportTamperThrottled(now);

        // The OS lock screen is the fallback for losing the window while the screen is meant
        // to be locked; while unlocked there is nothing to keep out.
        if (_mode() != PlannedAction.Lock || _failures.Count < _options.FailuresBeforeFallback)
            return;

        FallbackCount++;
        // Clearing means the next fallback needs a full run of failures again, not just one more.
        _failures.Clear();

        // Signing out is used only when the lock call reports failure.
        if (!_locker.Lock())
            _locker.SignOut();
    }

    private void ReportTamperThrottled(long now)
    {
        // With TamperReportEvery at 5 min, failures at 0, 2 and 6 min report at 0 and 6 only.
        if (now - _lastTamperReport < _options.TamperReportEvery.TotalMilliseconds) return;

        _lastTamperReport = now;
        _reportTamper();
    }
}
