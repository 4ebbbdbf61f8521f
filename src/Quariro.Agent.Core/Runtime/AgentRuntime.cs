using System.Text.Json;
using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Infrastructure;
using Quariro.Agent.Core.Platform;
using Quariro.Agent.Core.Planning;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Time;

namespace Quariro.Agent.Core.Runtime;

/// <summary>
/// Glue between transport, cache, clock, and the platform adapter. It holds no screens or sockets.
/// </summary>
public sealed class AgentRuntime : Quariro.Agent.Core.Update.IRuntimeView
{
    /// <summary>
    /// Upper bound on remembered command ids; Remember drops the oldest first.
    /// </summary>
    public const int MaxSeenCommands = 50;

    /// <summary>How long before a pause ends the warning is shown.</summary>
    private static readonly TimeSpan PauseWarning = TimeSpan.FromMinutes(3);

    private static readonly TimeSpan HighWaterPersistEvery = TimeSpan.FromSeconds(60);

    private readonly IPlatformAdapter _adapter;
    private readonly IStateCache _cache;
    private readonly IAgentOutbox _outbox;
    private readonly IAgentClock _clock;
    private readonly ICredentialStore _credentials;
    private readonly EmergencyController? _emergency;
    private readonly StopController? _stop;
    private readonly IStopEffects? _effects;
    private readonly IOpenWindow[] _windows;

    private ClockGuard _guard;
    private StateAnchor? _anchor;
    private PlannedAction? _applied;
    private long? _lastSeq;
    private long? _lastSessionSeq;
    private bool _warned;
    private DateTimeOffset? _pauseWarnedFor;

    // Bandwidth is applied beside the screen, not instead of it, so the screen and the limit
    // cannot share an applied flag.
    private bool _bandwidthKnown;
    private int? _bandwidth;

    // The high-water mark last written to the cache; Tick persists again once the guard has
    // moved on by HighWaterPersistEvery.
    private DateTimeOffset _persistedHighWater;

    private readonly List<string> _seenCommands = new();  // persisted to survive restarts
    private StopStatus _stopSeen = StopStatus.None;      // what the last pass acted on

    public AgentRuntime(
        IPlatformAdapter adapter,
        IStateCache cache,
        IAgentOutbox outbox,
        IAgentClock clock,
        ICredentialStore credentials,
        EmergencyController? emergency = null,
        StopController? stop = null,
        IStopEffects? effects = null)
    {
        _emergency = emergency;
        _stop = stop;
        _effects = effects;
        // OfType drops the null controllers, so _windows holds only the ones supplied.
        _windows = new IOpenWindow[] { emergency!, stop! }.OfType<IOpenWindow>().ToArray();
        _adapter = adapter;
        _cache = cache;
        _outbox = outbox;
        _clock = clock;
        _credentials = credentials;
        // Seeded from the wall clock until Start replaces it with the cached high-water mark.
        _guard = new ClockGuard(clock.WallNow);
        _persistedHighWater = _guard.HighWater;
    }

    /// <summary>The last session view received, for the status screens.</summary>
    public SessionView? CurrentSession { get; private set; }
    public event Action<StateMessage>? DesiredStateApplied;

    /// <summary>The display details last received with a state message.</summary>
    public event Action<DisplayInfo>? DisplayReceived;

    /// <summary>
    /// Raised on the transport's thread when the view arrives; the UI marshals it onto its
    /// own thread. Not raised while revoked.
    /// </summary>
    public event Action<SessionView>? SessionViewChanged;

    public PlannedAction? CurrentAction => _applied;
    public EmergencyController? Emergency => _emergency;
    public StopController? Stop => _stop;
    public string? MinAgentVersion { get; private set; }
    public bool IsRevoked { get; private set; }
    public bool IsTampered { get; private set; }

    public void Start()
    {
        var now = _clock.WallNow;

        if (_credentials.Token == null)
        {
            if (_credentials.LinkUnreadable)
            {
                // The link exists on the machine but cannot be read yet: that is not a removal,
                // so it must never release the machine.
                Reconcile();
                return;
            }

            // Not linked on this Windows account: never controlled; ordinary work, not tampering.
            TryApply(PlannedAction.Release);
            return;
        }

        var loaded = _cache.Load();
        if (loaded is { Status: CacheStatus.Ok, Value: { } cached })
        {
            _guard = new ClockGuard(cached.HighWater);
            _persistedHighWater = cached.HighWater;
            // TakeLast keeps the newest ids if the cache holds more than the cap.
            _seenCommands.AddRange(cached.SeenCommandIds.TakeLast(MaxSeenCommands));

            // When the guard flags the clock against the saved high-water mark, the cached picture
            // is not restored. Reconcile then locks unless an open window unlocks.
            if (_guard.Observe(now))
            {
                MarkTampered();
            }
            else if (cached.State != null && _stop?.LoadStatus != CacheStatus.Corrupt)
            {
                // The cached state is restored only when the stop record loaded intact.
                _anchor = new StateAnchor(cached.State, cached.ServerNowAtArrival, _clock.MonotonicMs, cached.WallAtArrival);
            }
        }

        // Also reached with no usable cache: with no anchor, Reconcile locks unless an open window
        // unlocks.
        Reconcile();
    }

    public void OnConnected()
    {
        // The sequence restarts with each session on the server side, so the guard must too.
        _lastSeq = null;
        _lastSessionSeq = null;
    }

    public void OnSession(SessionViewMessage message)
    {
        // A revoked machine ignores session views from the server it was removed from.
        if (IsRevoked) return;

        // Session and state live in separate sequences on the server, so a late session view
        // must never override a newer one.
        if (_lastSessionSeq is { } sessionSeq && message.Seq <= sessionSeq) return;
        _lastSessionSeq = message.Seq;

        CurrentSession = message.View;
        SessionViewChanged?.Invoke(message.View);
    }

    public void OnState(StateMessage message)
    {
        // Nothing applies after revocation: an old packet must not resurrect the lock.
        if (IsRevoked) return;

        // An empty picture may not switch this computer off or release it.
        if (message.Desired.Mode == DesiredMode.Unknown)
        {
            _outbox.SendAck(Ack(message, "rejected"));
            return;
        }

        // An equal sequence counts as stale too, so a repeated message is never applied twice.
        if (_lastSeq is { } seq && message.Seq <= seq)
        {
            _outbox.SendAck(Ack(message, "stale"));
            return;
        }
        _lastSeq = message.Seq;

        // A new picture from the server is a decision again: an emergency decision belongs to
        // the period it was taken, not to the machine until the next reboot.
        if (message.Desired.Mode is DesiredMode.Unlocked or DesiredMode.Released)
            foreach (var window in _windows) window.End();

        DisplayReceived?.Invoke(message.Display);
        // The anchor pairs the server's time with the monotonic and wall readings at arrival, so
        // server time can be projected forward later.
        _anchor = new StateAnchor(message.Desired, message.ServerNow, _clock.MonotonicMs, _clock.WallNow);
        // A new picture may warn once again.
        _warned = false;
        TrustClocksAgain();
        // Saved before applying, so a restart sees this picture even if applying fails.
        Persist();

        var applied = Reconcile();
        // The acknowledgement covers the screen and the bandwidth limit together, as Reconcile
        // reports both.
        _outbox.SendAck(Ack(message, applied ? "applied" : "failed"));
        if (applied) DesiredStateApplied?.Invoke(message);
    }

    public void OnPong(DateTimeOffset serverNow, string? minAgentVersion = null)
    {
        if (IsRevoked) return;

        // Taken from every pong, not only from state messages.
        MinAgentVersion = minAgentVersion;

        // Only the time base moves; the picture itself is kept.
        if (_anchor != null)
            _anchor = new StateAnchor(_anchor.State, serverNow, _clock.MonotonicMs, _clock.WallNow);

        TrustClocksAgain();
        Persist();
        Reconcile();
    }

    public void OnEmergencyHashes(EmergencyHashesMessage message)
    {
        _emergency?.OnHashes(message.FromIndex, message.Hashes);
    }

    public void OnStopPassword(StopPasswordMessage message)
    {
        if (!IsRevoked) _stop?.OnPassword(message);
    }

    /// <summary>
    /// The server lifted the stop: the machine resumes without a keystroke. Nothing happens
    /// while the device is revoked.
    /// </summary>
    public void OnResumeProgram()
    {
        // `!= true` also covers a missing stop controller.
        if (IsRevoked || _stop?.ResumeFromServer() != true) return;
        Reconcile();
    }

    public void OnStopAck(StopAckMessage message)
    {
        _stop?.OnAck(message.At);
    }

    public void OnLinkEstablished()
    {
        _emergency?.ReportPendingUsed();
        if (!IsRevoked) _stop?.ReportPending();
    }

    /// <summary>
    /// One-shot actions from the server. Unknown names and expired commands are dropped by the
    /// agent itself; the reply tells the server why nothing happened.
    /// </summary>
    public void OnCommand(CommandMessage command)
    {
        // A removed device does not run commands any more.
        if (IsRevoked) return;

        if (_seenCommands.Contains(command.CommandId))
        {
            // The first acknowledgement can be lost with the link, so a repeated command is
            // answered again without running it twice.
            ReplyToCommand(command, "duplicate");
            return;
        }

        // Shutdown is the only command name acted on.
        if (command.Name != "shutdown")
        {
            ReplyToCommand(command, "rejected");
            return;
        }

        // Expiry is judged against estimated server time, not the local wall clock, which may have
        // been changed.
        if (IsExpired(command, ServerNow()))
        {
            ReplyToCommand(command, "expired");
            return;
        }

        // Remember before asking Windows, so a server retry cannot shut the machine down twice while `accepted` is briefly lost.
        Remember(command.CommandId);
        Persist();
        ReplyToCommand(command, "accepted");
        _adapter.RequestShutdown(command.CommandId, command.Force);
    }

    /// <summary>
    /// Revocation is immediate and unconditional because a removed device must return to
    /// ordinary work without waiting to contact a backend that no longer wants it.
    /// </summary>
    public void OnRevoked()
    {
        if (IsRevoked) return;
        IsRevoked = true;

        // Released before the link and controllers are wiped, so the screen is unlocked and any
        // limit cleared first.
        TryApply(PlannedAction.Release);
        _credentials.WipeLink();
        _emergency?.Wipe();
        _stop?.Wipe();
        _stopSeen = StopStatus.None;

        // Old anchors and tamper state no longer represent a controlled session.
        _anchor = null;
        IsTampered = false;
    }

    /// <summary>Runs on every tick; cheap when nothing has changed.</summary>
    public void Tick()
    {
        // A revoked machine only retries the release, in case OnRevoked's attempt failed.
        if (IsRevoked)
        {
            TryApply(PlannedAction.Release);
            return;
        }

        // Start's release holds while nothing is linked; a stored token or an unreadable link
        // reconciles as before.
        if (_credentials.Token == null && !_credentials.LinkUnreadable)
        {
            TryApply(PlannedAction.Release);
            return;
        }

        var now = _clock.WallNow;
        // The tamper event is sent only on the change into the tampered state.
        if (_guard.Observe(now) && !IsTampered)
            MarkTampered();

        // The high-water mark is saved at most once per minute of guard advance, unless other
        // events persist it sooner.
        if (_guard.HighWater - _persistedHighWater >= HighWaterPersistEvery)
            Persist();

        Reconcile();
    }

    /// <summary>The server's time as estimated from the last anchor, or the wall clock without one.</summary>
    public DateTimeOffset EstimatedServerNow() => ServerNow();

    /// <summary>How long until the next re-evaluation is needed, for the host's timer.</summary>
    public TimeSpan NextTickDelay()
    {
        var delay = TimeSpan.FromSeconds(1);
        // One second is both the fallback and the longest delay returned.
        if (_anchor is null || IsTampered) return delay;

        var plan = DesiredStatePlanner.Plan(_anchor, _clock.MonotonicMs, _clock.WallNow);

        // These are computed from server time, so they are already exact moments to act at.
        foreach (var at in new[] { plan.LockIn, _warned ? null : plan.WarnIn })
        {
            // Moments already passed are ignored, leaving the one-second poll.
            if (at is { } remaining && remaining > TimeSpan.Zero && remaining < delay)
                delay = remaining;
        }

        return delay;
    }

    // --- internals ---

    private bool Reconcile()
    {
        // Refreshed first, so the stop effects and the full-stop check see the current status.
        _stop?.Refresh();
        SyncStopEffects();

        // A full stop releases the machine outright, before any window or plan is considered.
        if (_stop is { IsFull: true })
            return TryApply(PlannedAction.Release);

        // An open window unlocks a screen that is tampered, has no picture, or is locked without
        // a scheduled lock time; any other picture is planned as usual.
        Plan? plan = null;
        var action = _windows.Any(w => w.IsActive)
            && (IsTampered || _anchor == null || _anchor.State is { Mode: DesiredMode.Locked, LockAt: null })
                ? PlannedAction.Unlock
                : IsTampered || _anchor == null
                    ? PlannedAction.Lock
                    : (plan = DesiredStatePlanner.Plan(_anchor, _clock.MonotonicMs, _clock.WallNow)).Action;

        // Taken before TryApply changes _applied.
        var wasUnlocked = _applied == PlannedAction.Unlock;
        var applied = TryApply(action);

        // Reported once, when an unlocked session is locked because its time is up.
        if (applied && wasUnlocked && action == PlannedAction.Lock && plan is { TimeUp: true })
            _outbox.SendEvent(new AgentEventMessage("time-up-lock"));

        // The bandwidth limit is attempted on every pass, and a pass only succeeds when both hold.
        var withBandwidth = applied & ApplyBandwidth(action);

        // The pause warning does not depend on whether this pass succeeded.
        WarnBeforePauseEnds();

        // The warning is a courtesy shown once per picture, never the reason the screen locks.
        if (withBandwidth && !_warned
            && plan is { Action: PlannedAction.Unlock, WarnIn: { } warnIn, LockIn: { } lockIn }
            && warnIn <= TimeSpan.Zero)
        {
            _warned = true;
            _adapter.ShowWarning(lockIn);
        }

        return withBandwidth;
    }

    /// <summary>
    /// Tells the stop effects when a stop starts or ends; cheap when nothing has changed.
    /// </summary>
    private void SyncStopEffects()
    {
        var seen = _stop?.Status ?? StopStatus.None;
        if (seen == _stopSeen) return;

        var previous = _stopSeen;
        _stopSeen = seen;

        // A patch can move straight from one pause to another without ever reading as none.
        if (previous.Mode != StopMode.None)
            Effect(e => e.StopEnded(previous.Mode));

        // A stop that begins ends any open emergency window.
        if (seen.Mode == StopMode.None) return;
        _emergency?.EndWindow();
        Effect(e => e.StopStarted(seen.Mode));
    }

    /// <summary>Stop effects are best-effort: a failing one must not stop the pass.</summary>
    private void Effect(Action<IStopEffects> call)
    {
        if (_effects == null) return;

        try { call(_effects); }
        catch (Exception) { }
    }

    /// <summary>
    /// Warns once, when a pause has no more than <see cref="PauseWarning"/> left to run.
    /// </summary>
    private void WarnBeforePauseEnds()
    {
        if (_stop is not { Status: { Mode: StopMode.Pause, Since: { } since } }) return;

        var remaining = _stop.PauseRemaining;
        // Since identifies the pause, so each pause warns once. With 2 min left it warns; with 5
        // min left, not yet.
        if (_pauseWarnedFor == since || remaining <= TimeSpan.Zero || remaining > PauseWarning) return;

        _pauseWarnedFor = since;
        _adapter.ShowWarning(remaining);
    }

    private bool TryApply(PlannedAction target)
    {
        // An action already applied costs no adapter call, which keeps repeated passes cheap.
        if (_applied == target) return true;

        try
        {
            switch (target)
            {
                case PlannedAction.Lock:
                    _adapter.Lock();
                    break;
                case PlannedAction.Unlock:
                    _adapter.Unlock();
                    break;
                // An exception from ClearBandwidth is caught below, leaving _applied unchanged so
                // the release is retried.
                default: // Release
                    _adapter.Unlock();
                    ClearBandwidth();
                    break;
            }
            // Recorded only after the adapter calls returned.
            _applied = target;
            return true;
        }
        catch (Exception)
        {
            // The next pass retries.
            return false;
        }
    }

    /// <summary>Returns false when the limit could not be set, so the next pass tries again.</summary>
    private bool ApplyBandwidth(PlannedAction target)
    {
        // Release skips this because TryApply has already cleared the limit.
        if (!_adapter.Capabilities.Bandwidth || target == PlannedAction.Release) return true;

        var wanted = BandwidthRange.Effective(_anchor?.State.SpeedLimitKbps);
        // _bandwidthKnown tells "set to no limit" apart from "never set", since both leave
        // _bandwidth null.
        if (_bandwidthKnown && wanted == _bandwidth) return true;

        try
        {
            _adapter.SetBandwidth(wanted);
            _bandwidth = wanted;
            _bandwidthKnown = true;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void ClearBandwidth()
    {
        // Only when a limit may be in place: a limit known to be empty needs no clearing.
        if (!_adapter.Capabilities.Bandwidth || (_bandwidthKnown && _bandwidth == null)) return;

        _adapter.SetBandwidth(null);
        _bandwidth = null;
        _bandwidthKnown = true;
    }

    private void MarkTampered()
    {
        IsTampered = true;
        _outbox.SendEvent(new AgentEventMessage("tamper"));
    }

    /// <summary>
    /// Called at every authenticated server timestamp: it rebases the clock guard and clears
    /// the tamper flag.
    /// </summary>
    private void TrustClocksAgain()
    {
        _guard.Reset(_clock.WallNow);
        IsTampered = false;
    }

    private static bool IsExpired(CommandMessage command, DateTimeOffset now)
    {
        // A command issued at T with a 30 s TTL is expired once server time passes T + 30 s.
        // AddSeconds throws when the result is out of range.
        try { return command.IssuedAt.AddSeconds(command.TtlSec) < now; }
        catch (ArgumentOutOfRangeException) { return true; } // harmless guard against malformed deserialization
    }

    private DateTimeOffset ServerNow() => _anchor is null
        ? _clock.WallNow
        : DesiredStatePlanner.ServerNow(_anchor, _clock.MonotonicMs, _clock.WallNow);

    private void Remember(string commandId)
    {
        _seenCommands.Add(commandId);
        // Adding a 51st id drops the oldest.
        if (_seenCommands.Count > MaxSeenCommands)
            _seenCommands.RemoveAt(0);
    }

    private void ReplyToCommand(CommandMessage command, string outcome) =>
        _outbox.SendCommandAck(new CommandAckMessage(command.CommandId, outcome));

    private AckMessage Ack(StateMessage message, string reason) =>
        new(message.Version, message.Seq, _clock.WallNow, reason);

    /// <summary>
    /// Persistence is best-effort: a failed save leaves the in-memory state as it is, and the
    /// high-water mark only counts as persisted once it was saved.
    /// </summary>
    private void Persist()
    {
        var now = _clock.WallNow;
        if (_cache.Save(new CachedAgentState(
            _anchor?.State, _anchor?.ServerNow ?? now, _anchor?.Wall ?? now,
            _guard.HighWater, _seenCommands.ToList())))
            _persistedHighWater = _guard.HighWater;
    }
}
