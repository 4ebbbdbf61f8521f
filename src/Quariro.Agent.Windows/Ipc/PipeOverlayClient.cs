/*
 * Runs the overlay side of the service pipe. It connects, reads length-prefixed frames and applies
 * each message to the overlay, pairing screen or countdown, or raises an event. Emergency and stop
 * requests are written on the same pipe, and the read loop completes the TaskCompletionSource each
 * request is waiting on. _entry allows only one outstanding request of either kind, so a result
 * always belongs to the caller that is waiting. TryAsync needs RunAsync to have connected first.
 * IpcOverlay is the service-side IOverlay that turns overlay calls into messages for an
 * IIpcOutbox.
 */
using System.IO.Pipes;
using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Net;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Runtime;
using Quariro.Agent.Core.Supervision;
using Quariro.Agent.Windows.Ui;

namespace Quariro.Agent.Windows.Ipc;

public sealed class PipeOverlayClient : IEmergencyGateway, IStopGateway
{
    private readonly IOverlay _overlay;
    private readonly IPairingScreen? _pairing;
    private readonly IShutdownCountdown? _countdown;
    private NamedPipeClientStream? _pipe;
    /// <summary>
    /// Shared by both TryAsync overloads, so an emergency request and a stop request are never in
    /// flight together.
    /// </summary>
    private readonly SemaphoreSlim _entry = new(1, 1);
    /// <summary>
    /// Set by TryAsync and completed by Apply on the read loop; null means no request is waiting.
    /// </summary>
    private TaskCompletionSource<EmergencyAttempt>? _reply;
    private TaskCompletionSource<StopAttempt>? _stopReply;

    /// <summary>The service's current session view, after every (re)connect.</summary>
    public event Action<SessionView>? SessionViewReceived;

    /// <summary>The service's online state, as it reports it.</summary>
    public event Action<bool>? ConnectionChanged;

    public PipeOverlayClient(IOverlay overlay, IPairingScreen? pairing = null,
        IShutdownCountdown? countdown = null)
    {
        _overlay = overlay;
        _pairing = pairing;
        _countdown = countdown;
    }

    public Task RunAsync(CancellationToken cancellation) =>
        RunAsync(PipeNames.Overlay, cancellation);

    internal async Task RunAsync(string pipeName, CancellationToken cancellation)
    {
        NamedPipeClientStream pipe = new(".", pipeName,
            PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // Gives up after 5000 ms; the resulting exception reaches the caller of RunAsync.
            await pipe.ConnectAsync(5000, cancellation);
            _pipe = pipe;
            byte[] header = new byte[4];
            while (!cancellation.IsCancellationRequested)
            {
                if (!await PipeFraming.ReadExactly(pipe, header, cancellation)) return;
                // Checks against MaxSessionFrameBytes, not the MaxFrameBytes limit the server
                // applies to incoming requests.
                int? length = IpcCodec.ReadLength(header, IpcCodec.MaxSessionFrameBytes);
                if (length is null) return;
                byte[] body = new byte[length.Value];
                if (!await PipeFraming.ReadExactly(pipe, body, cancellation)) return;
                IpcMessage? message = IpcCodec.Decode(body, IpcCodec.MaxSessionFrameBytes);
                if (message is not null) Apply(message);
            }
        }
        finally
        {
            if (pipe is not null) await pipe.DisposeAsync();
        }
    }

    public async Task<EmergencyAttempt> TryAsync(string digits)
    {
        // Throws until RunAsync has connected at least once.
        NamedPipeClientStream pipe = _pipe ??
            throw new InvalidOperationException("The service is not connected.");
        await _entry.WaitAsync();
        try
        {
            // Asynchronous continuations stop the caller's code from running on the read loop when
            // Apply completes the reply.
            TaskCompletionSource<EmergencyAttempt> reply = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Stored before writing, so a fast reply cannot arrive while no request is registered.
            _reply = reply;
            await pipe.WriteAsync(IpcCodec.Encode(
                new IpcMessage(IpcType.Emergency, Code: digits)));
            await pipe.FlushAsync();
            // The answer may never come — the service might vanish mid-unlock —
            // so the wait is bounded.
            return await reply.Task.WaitAsync(ReplyTimeout);
        }
        finally
        {
            // Cleared so a reply that arrives after the timeout finds no waiter and is dropped.
            _reply = null;
            _entry.Release();
        }
    }

    public async Task<StopAttempt> TryAsync(StopRequest request)
    {
        NamedPipeClientStream pipe = _pipe ??
            throw new InvalidOperationException("The service is not connected.");
        await _entry.WaitAsync();
        try
        {
            TaskCompletionSource<StopAttempt> reply = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _stopReply = reply;
            // Anything but Full, including None, is sent as "pause".
            string mode = request.Mode == StopMode.Full ? "full" : "pause";
            await pipe.WriteAsync(IpcCodec.Encode(new IpcMessage(IpcType.Stop,
                Code: request.Text, Mode: mode, Minutes: request.Minutes)));
            await pipe.FlushAsync();
            return await reply.Task.WaitAsync(ReplyTimeout);
        }
        finally
        {
            _stopReply = null;
            _entry.Release();
        }
    }

    private void Apply(IpcMessage message)
    {
        switch (message.Type)
        {
            case IpcType.Show:
                // Missing fields become empty text, and the locale falls back to "en".
                _overlay.SetDisplay(new DisplayInfo(
                    message.LoungeName ?? "", message.DeviceName ?? "",
                    message.Locale ?? "en"));
                _overlay.Show();
                break;
            case IpcType.Hide:
                _overlay.Hide();
                break;
            case IpcType.Warn:
                // A shutdown warning with seconds left shows the countdown;
                // without them it closes the countdown.
                if (message.Code == "shutdown")
                {
                    // Zero, a negative value or no seconds closes the countdown.
                    if (message.SecondsLeft is int left && left > 0)
                        _countdown?.Show(TimeSpan.FromSeconds(left));
                    else
                        _countdown?.Close();
                    break;
                }
                // A non-shutdown warning without seconds is ignored.
                if (message.SecondsLeft is int seconds)
                    _overlay.Warn(TimeSpan.FromSeconds(seconds));
                break;
            case IpcType.Pair:
                // "LINKED" is a sentinel value; any other code is shown as a pairing code.
                if (message.Code == "LINKED")
                    _pairing?.ShowLinked();
                else if (message.Code is { } pairingCode)
                    _pairing?.ShowCode(pairingCode, message.DeviceName ?? "");
                break;
            case IpcType.EmergencyResult:
                if (_reply is { } reply)
                {
                    EmergencyResult result = ParseResult(message.Code);
                    // TrySetResult ignores a duplicate result, and missing seconds count as 0.
                    reply.TrySetResult(new EmergencyAttempt(result, message.SecondsLeft ?? 0));
                }
                break;
            case IpcType.Session:
                // A window the reader would refuse must not throw here: the pipe
                // read loop needs no second error path for one bad message.
                if (!SessionViewWire.TryRead(message, out SessionView view)) break;
                SessionViewReceived?.Invoke(view);
                break;
            case IpcType.Connection:
                // Any mode other than "online", including none, is reported as offline.
                ConnectionChanged?.Invoke(message.Mode == "online");
                break;
            case IpcType.StopResult:
                if (_stopReply is { } stopReply)
                    stopReply.TrySetResult(new StopAttempt(
                        AdminPipe.ParseOutcome(message.Code), message.SecondsLeft ?? 0));
                break;
        }
    }

    /// <summary>
    /// Reverses the server's lowercased enum names; any unknown text maps to Unreadable.
    /// </summary>
    private static EmergencyResult ParseResult(string? code) => code switch
    {
        "opened" => EmergencyResult.Opened,
        "wrong" => EmergencyResult.Wrong,
        "lockedout" => EmergencyResult.LockedOut,
        "notavailable" => EmergencyResult.NotAvailable,
        "badformat" => EmergencyResult.BadFormat,
        _ => EmergencyResult.Unreadable
    };

    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(15);
}

/// <summary>
/// Tracks whether the overlay is shown, so a display change while visible is pushed again as a new
/// Show.
/// </summary>
public sealed class IpcOverlay : IOverlay
{
    private readonly IIpcOutbox _server;
    private readonly object _gate = new();
    private DisplayInfo _display = new("", "", "en");
    private bool _shown;

    public IpcOverlay(IIpcOutbox server) => _server = server;

    public void SetDisplay(DisplayInfo display)
    {
        bool resend;
        lock (_gate)
        {
            // For example, if the overlay is shown and the locale changes from "en" to "de", Show
            // is resent; an identical display or a hidden overlay sends nothing.
            resend = _shown && display != _display;
            _display = display;
        }
        if (resend) Show();
    }

    public void Show()
    {
        DisplayInfo display;
        lock (_gate)
        {
            _shown = true;
            display = _display;
        }
        _server.Send(new IpcMessage(IpcType.Show, LoungeName: display.LoungeName,
            DeviceName: display.DeviceName, Locale: display.Locale));
    }

    public void Hide()
    {
        lock (_gate) _shown = false;
        _server.Send(new IpcMessage(IpcType.Hide));
    }

    /// <summary>
    /// Seconds are truncated, so 90.9 s becomes 90. The locale is read without taking _gate.
    /// </summary>
    public void Warn(TimeSpan untilLock) =>
        _server.Send(new IpcMessage(IpcType.Warn,
            SecondsLeft: (int)untilLock.TotalSeconds, Locale: _display.Locale));
}
