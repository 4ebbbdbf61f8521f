using Quariro.Agent.Core.Protocol;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quariro.Agent.Core.Runtime;

/// <summary>
/// Owns the window between receiving a shutdown/restart command and actually handing
/// control to the OS: the 45-second cancellable countdown and the bounded stopping report.
/// A second shutdown arriving mid-countdown is refused rather than stacked; a cancellation
/// and a failure both still yield an outcome.
/// </summary>
public sealed class ShutdownCoordinator
{
    /// <summary>How long the countdown runs before the machine actually goes down.</summary>
    public static readonly TimeSpan CountdownLength = TimeSpan.FromSeconds(45);

    /// <summary>Longest the agent will wait on the stopping report before pulling the plug anyway.</summary>
    public static readonly TimeSpan FlushLimit = TimeSpan.FromSeconds(2);

    private readonly IProcessStarter _starter;
    private readonly IShutdownCountdown _countdown;
    private readonly IAgentOutbox _outbox;
    private readonly ShutdownCall _normal;
    private readonly ShutdownCall _forced;
    private readonly Func<bool> _sessionRunning;
    private readonly object _gate = new();
    private Pending? _pending;

    /// <param name="sessionRunning">True when the logged-on user has activity to disturb; forced skips the countdown regardless.</param>
    public ShutdownCoordinator(IProcessStarter starter, IShutdownCountdown countdown,
        IAgentOutbox outbox, ShutdownCall normal, ShutdownCall forced, Func<bool> sessionRunning)
    {
        _starter = starter; _countdown = countdown; _outbox = outbox;
        _normal = normal; _forced = forced; _sessionRunning = sessionRunning;
    }

    public bool IsPending { get { lock (_gate) return _pending is not null; } }

    public async Task RunAsync(string commandId, bool force, TimeSpan? countdownLength = null)
    {
        // Built before taking the lock; a refused call disposes it unused.
        var pending = new Pending(commandId, new CancellationTokenSource());
        lock (_gate)
        {
            if (_pending is not null)                                // a countdown is already running: refuse, don't stack
            { pending.Cancel.Dispose(); _outbox.SendCommandAck(new CommandAckMessage(commandId, "rejected")); return; }
            _pending = pending;
        }

        try
        {
            // Forced commands, and normal ones with no active session, skip the countdown and go
            // straight to the stopping report.
            if (!force && _sessionRunning())
            {
                _countdown.Show(countdownLength ?? CountdownLength);
                // Waits as long as the window shown; CancelPending ends this wait early with
                // OperationCanceledException.
                try { await Task.Delay(countdownLength ?? CountdownLength, pending.Cancel.Token); }
                catch (OperationCanceledException)                   // cancelled through CancelPending
                {
                    _countdown.Close();
                    _outbox.SendCommandAck(new CommandAckMessage(commandId, "cancelled"));
                    return;
                }
                _countdown.Close();                                  // fired; tear the window down before exit ordering matters
            }

            // The stopping report gets at most FlushLimit (2 s); if it is slow or hangs, shutdown
            // proceeds anyway without awaiting its result.
            await Task.WhenAny(_outbox.SendStoppingAsync(), Task.Delay(FlushLimit));
            _starter.Start(force ? _forced : _normal);
        }
        catch (Exception)  // any failure must still yield an outcome, not silence
        {
            TryReject(commandId);
        }
        finally
        {
            // Clear the slot only if it still holds this run, so a newer run's entry is never
            // wiped.
            lock (_gate) { if (ReferenceEquals(_pending, pending)) _pending = null; }
            pending.Cancel.Dispose();
        }
    }

    /// <summary>Best-effort rejection outcome; never throws from an error path.</summary>
    private void TryReject(string commandId)
    {
        try { _countdown.Close(); _outbox.SendCommandAck(new CommandAckMessage(commandId, "rejected")); }
        catch (Exception) { }  // error reporting must not itself break the session
    }

    /// <summary>Cancels the running countdown, if any.</summary>
    public void CancelPending()
    {
        // Snapshot under the lock, cancel outside it.
        Pending? pending; lock (_gate) pending = _pending;
        // The run may finish and dispose its source between the snapshot and Cancel; that race is
        // swallowed. Null means nothing to cancel.
        try { pending?.Cancel.Cancel(); } catch (ObjectDisposedException) { }
    }

    private sealed record Pending(string CommandId, CancellationTokenSource Cancel);
}
