/*
 * Serves the admin pipe one client at a time. A loop creates a single-instance pipe, waits for a
 * client, handles exactly one framed resume request, then disposes the pipe before building the
 * next. The password in the request goes to the resume callback, and the outcome and lockout
 * seconds return in one framed answer. Bad frames, timeouts and faults end only that link, and
 * cancelling the shared stop source ends the loop.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Supervision;

namespace Quariro.Agent.Windows.Ipc;

/// <summary>
/// The server end of the admin pipe. One request, one answer, over a pipe administrators and the
/// system account alone can open. A failure closes that one link; the agent never exits from here.
/// </summary>
public sealed class AdminPipeServer : IAsyncDisposable
{
    /// <summary>
    /// Header and body are read under one linked token, so together they share these five seconds.
    /// </summary>
    private static readonly TimeSpan ReadLimit = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RetryAfterFault = TimeSpan.FromMilliseconds(250);

    private readonly Func<string, StopAttempt> _resume;
    private readonly CancellationTokenSource _stop = new();
    private readonly string _pipeName;
    private readonly Func<PipeSecurity> _security;

    /// <param name="resume">Runs on a worker so a slow password check never blocks the pipe.</param>
    public AdminPipeServer(Func<string, StopAttempt> resume)
        : this(resume, PipeNames.Admin, SystemAndAdministrators) { }

    internal AdminPipeServer(Func<string, StopAttempt> resume, string pipeName, Func<PipeSecurity> security)
    {
        _resume = resume;
        _pipeName = pipeName;
        _security = security;
    }

    public void Start() => _ = AcceptLoopAsync();

    public async ValueTask DisposeAsync() => await _stop.CancelAsync();

    /// <summary>
    /// LocalSystem gets full control and Administrators get only read and write; every pipe
    /// instance the loop creates uses this ACL.
    /// </summary>
    internal static PipeSecurity SystemAndAdministrators()
    {
        var acl = new PipeSecurity();
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return acl;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // With a maximum of one instance, a second client cannot connect until this link
                // is disposed and the loop creates a new pipe.
                pipe = NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, _security());
                await pipe.WaitForConnectionAsync(_stop.Token);
                await ServeAsync(pipe);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                // Only cancellation from the stop source ends the loop, whether it comes while
                // waiting or mid-request; other cancellations go to the general handler below.
                pipe?.Dispose();
                return;
            }
            catch (Exception)
            {
                // Pausing before the pipe is recreated keeps a fault that repeats from retrying in
                // a tight loop.
                await Task.Delay(RetryAfterFault);
            }
            finally
            {
                pipe?.Dispose();
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        limit.CancelAfter(ReadLimit);

        var header = new byte[4];
        if (!await PipeFraming.ReadExactly(pipe, header, limit.Token))
        {
            return;
        }

        // Without a usable length the link is dropped before any body buffer is allocated.
        if (IpcCodec.ReadLength(header, IpcCodec.MaxFrameBytes) is not { } length)
        {
            return;
        }

        var body = new byte[length];
        if (!await PipeFraming.ReadExactly(pipe, body, limit.Token))
        {
            return;
        }

        if (IpcCodec.Decode(body, IpcCodec.MaxFrameBytes) is not { Type: IpcType.Resume, Code: { } password })
        {
            return; // a protocol we do not speak: answer nothing, because there is no safe answer
        }

        var attempt = await Task.Run(() => _resume(password));

        // The outcome is sent as its lower-cased enum name, so StopOutcome.LockedOut goes out as
        // "lockedout".
        await pipe.WriteAsync(IpcCodec.Encode(new IpcMessage(IpcType.ResumeResult,
            SecondsLeft: attempt.LockoutSeconds, Code: attempt.Outcome.ToString().ToLowerInvariant())));
        await pipe.FlushAsync();
        // Waits until the client has read the answer, so disposing the pipe afterwards does not
        // discard it.
        pipe.WaitForPipeDrain();
    }
}
