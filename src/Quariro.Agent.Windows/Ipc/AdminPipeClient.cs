using System.IO.Pipes;
using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Supervision;

namespace Quariro.Agent.Windows.Ipc;

/// <summary>
/// Connects to the running service, asks it to lift the emergency stop and reads its answer.
/// </summary>
public sealed class AdminPipeClient : IResumeChannel
{
    private readonly string _pipeName;

    public AdminPipeClient() : this(PipeNames.Admin) { }

    internal AdminPipeClient(string pipeName) => _pipeName = pipeName;

    public async Task<StopAttempt> ResumeAsync(string password, CancellationToken cancellation)
    {
        await using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

        // A service that is not listening within 3000 ms raises TimeoutException, which the
        // command reports as unavailable.
        await pipe.ConnectAsync(3000, cancellation);
        await pipe.WriteAsync(IpcCodec.Encode(new IpcMessage(IpcType.Resume, Code: password)), cancellation);
        await pipe.FlushAsync(cancellation);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // This allows for the service's password check, which may be slow, after the request is
        // sent; a service still silent then is reported as unavailable too.
        limit.CancelAfter(TimeSpan.FromSeconds(15));

        var header = new byte[4];
        if (!await PipeFraming.ReadExactly(pipe, header, limit.Token))
        {
            throw new IOException("The service closed the pipe.");
        }

        if (IpcCodec.ReadLength(header, IpcCodec.MaxFrameBytes) is not { } length)
        {
            throw new IOException("Unreadable answer.");
        }

        var body = new byte[length];
        if (!await PipeFraming.ReadExactly(pipe, body, limit.Token))
        {
            throw new IOException("The service closed the pipe.");
        }

        // A missing wait time counts as zero seconds.
        return IpcCodec.Decode(body, IpcCodec.MaxFrameBytes) is { Type: IpcType.ResumeResult } answer
            ? new StopAttempt(AdminPipe.ParseOutcome(answer.Code), answer.SecondsLeft ?? 0)
            : throw new IOException("Unexpected answer.");
    }
}

/// <summary>The resume command, kept apart from the console and the pipe so it can be tested.</summary>
public static class ResumeCommand
{
    public static async Task<int> RunAsync(bool isElevated, Func<string> readPassword, IResumeChannel channel,
        TextWriter output, TextWriter error, CancellationToken cancellation = default)
    {
        if (!isElevated)
        {
            await error.WriteLineAsync("Run this command as an administrator.");
            // Exit codes: 0 done, 1 wrong or locked, 2 unavailable, 3 not elevated.
            return 3;
        }

        var password = readPassword();
        if (string.IsNullOrEmpty(password))
        {
            // An empty password never reaches the service.
            await output.WriteLineAsync("wrong"); // same words for wrong and empty
            return 1;
        }

        StopAttempt attempt;
        try
        {
            attempt = await channel.ResumeAsync(password, cancellation);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or OperationCanceledException)
        {
            await output.WriteLineAsync("unavailable");
            return 2;
        }

        switch (attempt.Outcome)
        {
            case StopOutcome.Opened:
                await output.WriteLineAsync("done");
                return 0;
            case StopOutcome.LockedOut:
                // Seconds round up to whole minutes with a floor of one, for example 61 s to 2 min
                // and 0 s to 1 min.
                await output.WriteLineAsync($"wait {Math.Max(1, (int)Math.Ceiling(attempt.LockoutSeconds / 60.0))} min");
                return 1;
            // Any outcome other than resumed or locked prints as wrong.
            default:
                await output.WriteLineAsync("wrong");
                return 1;
        }
    }
}
