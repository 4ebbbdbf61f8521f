using System.Threading.Channels;
using System.Threading.Tasks;
using System.Text.Json;
using Quariro.Agent.Core.Hardening;
using Quariro.Agent.Core.Infrastructure;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Runtime;

namespace Quariro.Agent.Core.Net;

/// <summary>Runtime options the composition root supplies.</summary>
public sealed class AgentHostOptions
{
    /// <summary>How often a heartbeat is sent on an open connection.</summary>
    public TimeSpan HeartbeatEvery { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long a linked connection may stay silent before it is recycled.</summary>
    public TimeSpan SilenceLimit { get; init; } = TimeSpan.FromSeconds(75);

    /// <summary>The longest the worker sleeps; a scheduled instant wakes it sooner.</summary>
    public TimeSpan MaxTickDelay { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>The build version, reported in hello.</summary>
    public string AgentVersion { get; init; } = "0.0.0";

    /// <summary>Source of the reconnect jitter, uniform in [0, 1).</summary>
    public Func<double> Random { get; init; } = () => System.Random.Shared.NextDouble();

    /// <summary>The last hardening report, for the hello. Null reports nothing.</summary>
    public Func<DoctorReport?>? HardeningReport { get; init; }

    /// <summary>Diagnostic name of a swallowed fault; never session data.</summary>
    public Action<string>? OnFault { get; init; }

    /// <summary>How long a clean exit may take to announce itself before the socket drops anyway.</summary>
    public TimeSpan StoppingFlushLimit { get; init; } = TimeSpan.FromSeconds(2);
}

/// <summary>
/// Owns the transport, the reconnect loop, and the heartbeat, and is the only
/// caller into the runtime.
///
/// Every runtime call — a transport event, a tick, the heartbeat — is queued
/// and drained by one worker, so the runtime never sees two callers at once.
/// </summary>
public sealed class AgentHost
{
    private readonly AgentRuntime _runtime;
    private readonly IAgentTransport _transport;
    private readonly ICredentialStore _credentials;
    private readonly AgentHostOptions _options;
    /// <summary>
    /// Unbounded, so TryWrite in Enqueue never drops work for lack of room. SingleReader matches
    /// the one pump that drains it.
    /// </summary>
    private readonly Channel<Action> _inbox =
        Channel.CreateUnbounded<Action>(
            new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// Asynchronous continuations keep the heartbeat loop from resuming inline on the transport
    /// thread that completes the close.
    /// </summary>
    private TaskCompletionSource _closed = NewClosed();
    /// <summary>
    /// With no bye, a close reads as silent, which reconnects at once.
    /// </summary>
    private string _closeReason = "silent";
    /// <summary>
    /// Written on the listener thread and read by the heartbeat loop, so every access goes through
    /// Interlocked.
    /// </summary>
    private long _heardAt = Environment.TickCount64;

    public AgentHost(AgentRuntime runtime, IAgentTransport transport,
        ICredentialStore credentials, AgentHostOptions? options = null)
    {
        _runtime = runtime;
        _transport = transport;
        _credentials = credentials;
        _options = options ?? new AgentHostOptions();
    }

    public async Task RunAsync(CancellationToken cancellation)
    {
        // Handlers are attached before the first connect, so no early event goes unheard.
        Wire();
        _runtime.Start();

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var pump = PumpAsync(stop.Token);
        var connection = ConnectionLoopAsync(stop.Token);

        // Whichever task ends first stops the other through the linked token.
        await Task.WhenAny(pump, connection);
        await stop.CancelAsync();
        await Task.WhenAll(pump, connection).ConfigureAwait(false);
        // This takes the caller's token, not stop's. Stop is always cancelled by now, so only the
        // caller's token tells an outside stop from the loop ending by itself.
        await AnnounceCleanStopAsync(cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Tells the server that this stop was deliberate, then closes the
    /// transport. It runs only when cancellation stopped the host and the
    /// device was not revoked. Bounded by StoppingFlushLimit, and never thrown.
    /// </summary>
    private async Task AnnounceCleanStopAsync(CancellationToken cancellation)
    {
        if (!cancellation.IsCancellationRequested || _runtime.IsRevoked)
        {
            return;
        }

        try
        {
            // WhenAny does not rethrow the send's fault. The wait ends at the send or the flush
            // limit, whichever comes first.
            await Task.WhenAny(
                _transport.SendAsync("stopping", new { }),
                Task.Delay(_options.StoppingFlushLimit)).ConfigureAwait(false);
        }
        catch (TransportException) { }

        // The transport is disposed even when the send timed out.
        await _transport.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>True while the connection is open. Heartbeat liveness, not authorisation.</summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// Raised when <see cref="IsConnected"/> changes; a subscriber that throws
    /// is ignored.
    /// </summary>
    public event Action<bool>? ConnectionChanged;

    private void SetConnected(bool connected)
    {
        // Only a real change raises the event, so subscribers never see the same value twice in a
        // row.
        if (IsConnected == connected)
        {
            return;
        }

        IsConnected = connected;
        try { ConnectionChanged?.Invoke(connected); }
        catch (Exception) { } // a UI callback must not take the worker down
    }

    private static TaskCompletionSource NewClosed() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void Wire()
    {
        // Payloads are parsed on the worker. One that does not parse is dropped without reaching
        // the runtime.
        _transport.StateReceived += json => Enqueue(() =>
        {
            if (ProtocolParser.ParseState(json) is { } state) _runtime.OnState(state);
        });

        _transport.SessionReceived += json => Enqueue(() =>
        {
            if (ProtocolParser.ParseSession(json) is { } session) _runtime.OnSession(session);
        });

        _transport.CommandReceived += json => Enqueue(() =>
        {
            if (ProtocolParser.ParseCommand(json) is { } command) _runtime.OnCommand(command);
        });

        _transport.PongReceived += json =>
        {
            // Stamped on the listener thread so a link that is still alive
            // cannot look silent because its queue is behind.
            Interlocked.Exchange(ref _heardAt, Environment.TickCount64);
            Enqueue(() =>
            {
                if (ProtocolParser.ParsePong(json) is { } pong)
                {
                    _runtime.OnPong(pong.ServerNow, pong.MinAgentVersion);
                }
            });
        };

        _transport.EmergencyHashesReceived += json => Enqueue(() =>
        {
            if (ProtocolParser.ParseEmergencyHashes(json) is { } hashes) _runtime.OnEmergencyHashes(hashes);
        });

        _transport.StopPasswordReceived += json => Enqueue(() =>
        {
            if (ProtocolParser.ParseStopPassword(json) is { } secret) _runtime.OnStopPassword(secret);
        });

        _transport.ResumeReceived += () => Enqueue(_runtime.OnResumeProgram);

        _transport.StopAckReceived += json => Enqueue(() =>
        {
            if (ProtocolParser.ParseStopAck(json) is { } decision) _runtime.OnStopAck(decision);
        });

        _transport.RotateReceived += json => Enqueue(() =>
        {
            // The ack is sent only once the new credential has been stored.
            if (ProtocolParser.ParseRotate(json) is { } rotate &&
                TokenRotation.Store(_credentials, rotate) is { } ack)
            {
                // The queued action is synchronous, so this send is not awaited. SendQuietly
                // handles its failure.
                _ = SendQuietly("rotateAck", ack);
            }
        });

        // Not queued: the reason must be set before the close completes, because the connection
        // loop reads it right after.
        _transport.ByeReceived += json => _closeReason = ReadReason(json);

        // This completes the close directly, so the heartbeat loop exits without waiting for the
        // queue to drain.
        _transport.RevokedReceived += () =>
        {
            _closeReason = "revoked";
            Enqueue(_runtime.OnRevoked);
            _closed.TrySetResult();
        };

        _transport.Disconnected += () => _closed.TrySetResult();
    }

    private void Enqueue(Action work) => _inbox.Writer.TryWrite(work);

    private async Task PumpAsync(CancellationToken cancellation)
    {
        while (true)
        {
            // Everything queued first, so a late tick sees the newest state.
            while (_inbox.Reader.TryRead(out var work))
            {
                Guarded("event", work);
            }

            // Checked after the drain, so what was queued before the loops ended still runs, in
            // order, and a revoke that closed the connection always reaches the runtime.
            if (cancellation.IsCancellationRequested) break;

            // The tick runs on every pass, whether the worker woke for work or on the timer.
            Guarded("tick", _runtime.Tick);

            // Sleep until the runtime's next due instant, capped at
            // MaxTickDelay, or until new work arrives. Read through the guard
            // like everything else here: a failure must not strand the worker.
            var delay = _options.MaxTickDelay;

            // If NextTickDelay throws, the MaxTickDelay default set above still applies.
            Guarded("delay", () => delay = Min(_runtime.NextTickDelay(), _options.MaxTickDelay));

            // A fresh linked source on each pass means the timeout cancels only this wait, never
            // the host.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            wait.CancelAfter(delay);
            try
            {
                // This only waits. The items are read at the top of the next pass.
                await _inbox.Reader.WaitToReadAsync(wait.Token);
            }
            catch (OperationCanceledException)
            {
                // Either the delay elapsed, which is the next tick, or the
                // host is stopping, which the check after the next drain sees.
            }
        }
    }

    // A fault is swallowed so it cannot stop the worker, and reported by its
    // exception type only, never with session data.
    private void Guarded(string where, Action work)
    {
        try
        {
            work();
        }
        catch (Exception fault)
        {
            // The fault handler is itself guarded, so a throwing OnFault cannot escape either.
            try { _options.OnFault?.Invoke(where + ": " + fault.GetType().Name); } catch { }
        }
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    /// <summary>
    /// Connects and reconnects until the runtime is revoked or the host stops.
    /// The reason the previous socket closed - sent by the server, ever
    /// untrusted - selects the delay: backoff after a failed connect, an
    /// invalid or unknown reason, at once after a silent close, 60 seconds
    /// when another session replaced this one, jitter after a clean shutdown,
    /// and never after revocation.
    ///
    /// No token means unpaired and nothing to dial; the loop checks again
    /// every second.
    /// </summary>
    private async Task ConnectionLoopAsync(CancellationToken cancellation)
    {
        // Counts consecutive failures and resets on every successful connect. The first retry
        // therefore uses attempt zero, at most one second.
        var attempt = 0;

        while (!cancellation.IsCancellationRequested && !_runtime.IsRevoked)
        {
            var token = _credentials.Token;

            if (token is null)
            {
                await Sleep(TimeSpan.FromSeconds(1), cancellation);
                continue;
            }

            // A fresh close signal and reason for each attempt, so a previous session's close or
            // bye does not end or steer this one.
            _closed = NewClosed();
            _closeReason = "silent";
            Enqueue(_runtime.OnConnected);

            var connected = true;

            try
            {
                await _transport.ConnectAsync(token, _credentials.InstallId, cancellation);
            }
            catch (TransportException)
            {
                connected = false;
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the loop at once, with no backoff.
                break;
            }

            if (!connected)
            {
                await Sleep(ReconnectPolicy.Backoff(attempt++, _options.Random()), cancellation);
                continue;
            }

            attempt = 0;
            SetConnected(true);

            Enqueue(_runtime.OnLinkEstablished);

            await RunConnectedAsync(cancellation);
            SetConnected(false);

            // Revocation ends dialling entirely, whatever the close reason says.
            if (_runtime.IsRevoked)
            {
                return;
            }

            // The count was reset on connect, so a backoff after a session starts again from at
            // most one second.
            var delay = ReconnectPolicy.Delay(_closeReason, attempt++, _options.Random());

            // Null only for a revoked reason.
            if (delay is null)
            {
                return;
            }

            await Sleep(delay.Value, cancellation);
        }
    }

    /// <summary>
    /// Handshake plus heartbeat for one open connection. The run ends when the
    /// server closes the socket, a send fails, or the link goes silent.
    /// </summary>
    private async Task RunConnectedAsync(CancellationToken cancellation)
    {
        // Restamped per session, so silence from the previous link does not count against this
        // one.
        Interlocked.Exchange(ref _heardAt, Environment.TickCount64);

        await SendQuietly("hello", new HelloMessage(
            Protocol: ProtocolInfo.Version,
            Platform: ProtocolInfo.Platform,
            AgentVersion: _options.AgentVersion,
            InstallId: _credentials.InstallId,
            Hardening: ReadHardening()));

        while (!cancellation.IsCancellationRequested && !_closed.Task.IsCompleted)
        {
            await Task.WhenAny(_closed.Task, Sleep(_options.HeartbeatEvery, cancellation));

            if (_closed.Task.IsCompleted || cancellation.IsCancellationRequested)
            {
                break;
            }

            // No pong within the silence limit: the link is dead even if the
            // socket still looks open.
            var silentFor = Environment.TickCount64 - Interlocked.Read(ref _heardAt);

            // With the defaults (heartbeat 30 s, limit 75 s), checks fall at 30, 60 and 90 s. With
            // no pong, the link is dropped at the 90-second check.
            if (silentFor > _options.SilenceLimit.TotalMilliseconds)
            {
                // Dropping the transport ends this session; the loop dials
                // again. A failure here leaves the link closed anyway.
                try { await _transport.DisposeAsync(); } catch (Exception) { }

                _closed.TrySetResult();
                break;
            }

            // A failed send means the link is gone; it ends this connection.
            await SendQuietly("heartbeat", new { });
        }
    }

    /// <summary>
    /// The hardening report at hello time, null when none is wired or it
    /// cannot be built - the connection must not fail over diagnostics.
    /// </summary>
    private DoctorReport? ReadHardening()
    {
        try
        {
            return _options.HardeningReport?.Invoke();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Only transport failures are absorbed here; any other exception reaches the caller.
    /// </summary>
    private async Task SendQuietly(string name, object payload)
    {
        try
        {
            await _transport.SendAsync(name, payload);
        }
        catch (TransportException)
        {
            // A failed send releases the heartbeat loop.
            _closed.TrySetResult();
        }
    }

    /// <summary>
    /// A zero or negative delay returns at once. Cancellation is swallowed, so callers must check
    /// the token themselves.
    /// </summary>
    private static async Task Sleep(TimeSpan delay, CancellationToken cancellation)
    {
        try
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, cancellation);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Malformed JSON, a non-object root, or a missing or non-string reason all give "invalid",
    /// which ReconnectPolicy maps to backoff.
    /// </summary>
    private static string ReadReason(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);

            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("reason", out var reason) &&
                reason.ValueKind == JsonValueKind.String)
            {
                return reason.GetString() ?? "invalid";
            }
        }
        catch (JsonException)
        {
        }

        return "invalid";
    }
}
