/*
 * Runs the service side of a named pipe that serves one overlay client at a time. It first checks
 * that the connecting process is the one the service launched. It then replays the latest mode,
 * pairing and connection messages and the current session view, and reads requests until the
 * client leaves. Send and SendSession cache state under _gate and write to whichever client is
 * current, and every write goes through one semaphore so frames from concurrent callers never
 * interleave. Emergency and stop requests go to the injected handlers on the thread pool and are
 * answered with result messages. Start begins accepting, and DisposeAsync cancels the loop.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Supervision;

namespace Quariro.Agent.Windows.Ipc;

public sealed class PipeIpcServer : IAsyncDisposable, IIpcOutbox
{
    /// <summary>
    /// Called again on every accepted connection, so the check uses whatever process id is current
    /// at connect time.
    /// </summary>
    private readonly Func<int?> _launchedProcessId;
    private readonly Func<string, EmergencyAttempt>? _emergency;
    private readonly Func<StopRequest, StopAttempt>? _stopHandler;
    /// <summary>
    /// Guards the cached messages, the session snapshot with its clock offset, and _client.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Send and SendSession start writes without awaiting them, so writes can overlap; this keeps
    /// each encoded frame contiguous on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Only the newest message of each kind is kept, for replay to a client that connects later.
    /// </summary>
    private IpcMessage? _lastMode;
    private IpcMessage? _lastPair;
    private IpcMessage? _lastConnection;
    private SessionView? _lastSession;
    /// <summary>
    /// Server time minus local time when the view was published. For example, if the server reads
    /// 10:00:05 while the local clock reads 10:00:00, the offset is +5 s, and a delivery 30 s later
    /// reports 10:00:35.
    /// </summary>
    private TimeSpan _sessionClockOffset;
    private NamedPipeServerStream? _client;
    private readonly string _pipeName;
    private readonly Func<PipeSecurity> _security;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(
        IntPtr pipe, out uint clientProcessId);

    /// <summary>
    /// Public entry point: uses the overlay pipe name and the LocalSystem-only ACL.
    /// </summary>
    public PipeIpcServer(Func<int?> launchedProcessId,
        Func<string, EmergencyAttempt>? emergency = null,
        Func<StopRequest, StopAttempt>? stop = null)
        : this(launchedProcessId, emergency, PipeNames.Overlay, SystemOnly, stop) { }

    internal PipeIpcServer(Func<int?> launchedProcessId,
        Func<string, EmergencyAttempt>? emergency,
        string pipeName, Func<PipeSecurity> security,
        Func<StopRequest, StopAttempt>? stop = null)
    {
        _launchedProcessId = launchedProcessId;
        _emergency = emergency;
        _stopHandler = stop;
        _pipeName = pipeName;
        _security = security;
    }

    /// <summary>
    /// Not awaited; faults inside each accept iteration are caught by the loop itself.
    /// </summary>
    public void Start() => _ = AcceptLoopAsync();

    public void Send(IpcMessage message)
    {
        lock (_gate)
        {
            // Show and Hide share one slot, so replay restores only the latest visibility.
            if (message.Type is IpcType.Show or IpcType.Hide)
                _lastMode = message;
            if (message.Type == IpcType.Pair)
                _lastPair = message;
            if (message.Type == IpcType.Connection)
                _lastConnection = message;
        }
        // Caches before writing, so a client that connects just after still gets the state by
        // replay; with no client the message is only cached. Other message types, such as Warn,
        // are not replayed.
        _ = WriteAsync(message);
    }

    public void SendSession(SessionView? view)
    {
        lock (_gate)
        {
            _lastSession = view;
            // A null view resets the offset, so a later snapshot starts fresh.
            _sessionClockOffset = view is null
                ? TimeSpan.Zero
                : view.ServerNow - DateTimeOffset.UtcNow;
        }
        _ = WriteAsync(SessionMessage());
    }

    public void SendConnection(bool connected)
    {
        Send(new IpcMessage(IpcType.Connection, Mode: connected ? "online" : "offline"));
    }

    /// <summary>
    /// The clock offset is measured once, at publish, while the snapshot may be
    /// delivered again much later (reconnects), so its server time is ticked at
    /// delivery. The snapshot itself is never touched, or the next tick would
    /// compound.
    /// </summary>
    private IpcMessage SessionMessage()
    {
        SessionView? live;
        lock (_gate)
        {
            // The record copy gets a shifted ServerNow while the stored snapshot keeps its
            // original value.
            live = _lastSession is null
                ? null
                : _lastSession with { ServerNow = DateTimeOffset.UtcNow + _sessionClockOffset };
        }
        try
        {
            return SessionViewWire.ToMessage(live);
        }
        catch (ArgumentException)
        {
            // If the wire form rejects the view, an empty session message goes out instead, so
            // neither caller has to handle the exception.
            return SessionViewWire.ToMessage(null);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling the token ends a pending WaitForConnectionAsync, the retry delay, and any
        // frame read.
        await _stop.CancelAsync();
        _client?.Dispose();
    }

    /// <summary>
    /// Grants full control to LocalSystem and adds no other allow rule.
    /// </summary>
    internal static PipeSecurity SystemOnly()
    {
        PipeSecurity security = new();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // Only one instance is allowed, so no second client can connect while one is
                // served. Each pass builds a fresh instance with a freshly built ACL.
                pipe = NamedPipeServerStreamAcl.Create(
                    _pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                    0, 0, _security());
                await pipe.WaitForConnectionAsync(_stop.Token);
                // Only the process this service launched may talk to it.
                if (!GetNamedPipeClientProcessId(
                        pipe.SafePipeHandle.DangerousGetHandle(), out uint processId) ||
                    !IpcClientCheck.IsLaunchedProcess((int)processId, _launchedProcessId()))
                {
                    // The refused peer gets nothing; a new instance is created on the next pass.
                    pipe.Dispose();
                    continue;
                }
                // The client becomes visible to WriteAsync only after the process check passes.
                lock (_gate)
                {
                    _client = pipe;
                }
                (IpcMessage? mode, IpcMessage? pair, IpcMessage? connection) = replay();
                // Replay order is mode, pairing, connection, then session. Because _client is
                // already set, a message sent concurrently may arrive both live and in this
                // replay.
                if (mode != null) await WriteAsync(mode);
                if (pair != null) await WriteAsync(pair);
                if (connection != null) await WriteAsync(connection);
                await WriteAsync(SessionMessage());
                // Returns on disconnect, a rejected frame length, or cancellation.
                await ReadLoopAsync(pipe);
                lock (_gate)
                {
                    // Clears only if no newer client has replaced this one.
                    if (_client == pipe) _client = null;
                }
                pipe.Dispose();
            }
            catch (OperationCanceledException)
            {
                pipe?.Dispose();
                return;
            }
            catch (Exception)
            {
                pipe?.Dispose();
                // A faulted client, a denied connect, an ACL refusal: never
                // shutdown. But not a hot loop either.
                try
                {
                    // A 250 ms pause keeps repeated faults from spinning the CPU.
                    await Task.Delay(RetryAfterFault, _stop.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        (IpcMessage? Mode, IpcMessage? Pair, IpcMessage? Connection) replay()
        {
            // Takes all three slots in one lock, so the replay is a consistent set.
            lock (_gate) return (_lastMode, _lastPair, _lastConnection);
        }
    }

    private static readonly TimeSpan RetryAfterFault = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Frames are a 4-byte length header followed by a body capped at MaxFrameBytes.
    /// </summary>
    private async Task ReadLoopAsync(NamedPipeServerStream pipe)
    {
        byte[] header = new byte[4];
        while (pipe.IsConnected && !_stop.IsCancellationRequested)
        {
            if (!await PipeFraming.ReadExactly(pipe, header, _stop.Token)) return;
            int? length = IpcCodec.ReadLength(header, IpcCodec.MaxFrameBytes);
            // An invalid length ends the connection, because the stream cannot be realigned to a
            // frame boundary.
            if (length is null) return;
            byte[] body = new byte[length.Value];
            if (!await PipeFraming.ReadExactly(pipe, body, _stop.Token)) return;
            // Messages that fail to decode or have other types are ignored and reading continues.
            IpcMessage? message = IpcCodec.Decode(body, IpcCodec.MaxFrameBytes);
            if (message is not null && message.Type == IpcType.Emergency &&
                message.Code is { } digits && _emergency is not null)
            {
                // The unlock itself may block: never on the loop.
                EmergencyAttempt attempt = await Task.Run(() => _emergency(digits));
                // The enum name is lowercased, for example LockedOut becomes "lockedout", which
                // the client's ParseResult maps back.
                await WriteAsync(new IpcMessage(IpcType.EmergencyResult,
                    Code: attempt.Result.ToString().ToLowerInvariant(),
                    SecondsLeft: attempt.LockoutSeconds));
                continue;
            }
            if (message is not null && message.Type == IpcType.Stop &&
                message.Code is { } stopDigits && _stopHandler is not null)
            {
                // An unrecognized or missing mode is passed on as StopMode.None, and the handler
                // decides what that means.
                StopMode mode = message.Mode switch
                {
                    "pause" => StopMode.Pause,
                    "full" => StopMode.Full,
                    _ => StopMode.None
                };
                StopAttempt outcome = await Task.Run(() =>
                    _stopHandler(new StopRequest(stopDigits, mode, message.Minutes)));
                await WriteAsync(new IpcMessage(IpcType.StopResult,
                    Code: outcome.Outcome.ToString().ToLowerInvariant(),
                    SecondsLeft: outcome.LockoutSeconds));
            }
        }
    }

    private async Task WriteAsync(IpcMessage message)
    {
        NamedPipeServerStream? pipe;
        lock (_gate)
        {
            pipe = _client;
        }
        // Without a connected client the message is dropped here; cached kinds reach the next
        // client by replay.
        if (pipe is null || !pipe.IsConnected) return;
        await _writeLock.WaitAsync();
        try
        {
            await pipe.WriteAsync(IpcCodec.Encode(message));
            await pipe.FlushAsync();
        }
        catch (IOException)
        {
            // Client faulted mid-write: nothing useful to say to it again.
        }
        finally
        {
            _writeLock.Release();
        }
    }
}

/// <summary>
/// Used by both the server and the client read loops.
/// </summary>
internal static class PipeFraming
{
    /// <summary>
    /// Fills the buffer exactly, or reports the peer went away. A
    /// single ReadAsync is one pipe message on a message pipe and an
    /// arbitrary chunk on a byte pipe; neither is a frame.
    /// </summary>
    public static async Task<bool> ReadExactly(Stream stream,
        byte[] buffer, CancellationToken cancellation)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int count = await stream.ReadAsync(
                buffer.AsMemory(read), cancellation);
            // A zero-byte read means the peer closed; whatever was partly read is discarded.
            if (count == 0) return false;
            read += count;
        }
        return true;
    }
}
