/*
 * Tests the Stop Now controller on a locked rig: pausing and fully stopping, resuming by password
 * or by the server, the reports sent for each and dropped once the server acks them, the lockout
 * shared with the emergency codes, and the admin console command. Locked gives the runtime a stop
 * password hash, which every test needs before TryStop can open. ControllerChannel and
 * UnreachableChannel give ResumeCommand one working path and one that times out.
 */
using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Supervision;
using Quariro.Agent.Windows.Ipc;

namespace Quariro.Agent.Tests;

/// <summary>Stop Now: the password from the server, pause and full stop, resume and the reports.</summary>
public class StopTests
{
    private const string Password = "lounge-owner";

    /// <summary>
    /// The caller owns the returned rig; each test disposes it with using.
    /// </summary>
    private static Rig Locked()
    {
        var rig = new Rig();
        rig.Runtime.Start();
        rig.Runtime.OnState(Rig.State(1, "locked", rig.Clock.WallNow));
        rig.Runtime.OnStopPassword(ProtocolParser.ParseStopPassword(
            $"{{\"version\":1,\"branchHash\":\"{Rig.StopHash(Password)}\"}}")!);
        return rig;
    }

    [Fact]
    public void A_pause_unlocks_for_its_minutes_and_each_edge_is_reported()
    {
        using var rig = Locked();

        Assert.Equal(StopOutcome.Opened, rig.Stop.TryStop(Password, StopMode.Pause, 30).Outcome);
        rig.Runtime.Tick();
        Assert.Equal(IpcType.Hide, rig.Ipc.Last!.Type);
        // One ProgramStopped report, with mode pause and 30 minutes.
        var stopped = Assert.Single(rig.Recorded.Of<ProgramStoppedMessage>());
        Assert.Equal(("pause", 30), (stopped.Mode, stopped.Minutes));

        // The wall clock set back within the tolerance gives no time back: the monotonic figure ends the pause.
        rig.Clock.Advance(TimeSpan.FromMinutes(31));
        // 31 minutes have passed against a 30-minute pause, so the pause ends and a ProgramResumed
        // report follows.
        rig.Clock.WallNow -= TimeSpan.FromMinutes(4);
        rig.Runtime.Tick();
        Assert.Equal(IpcType.Show, rig.Ipc.Last!.Type);
        Assert.Single(rig.Recorded.Of<ProgramResumedMessage>());
    }

    [Fact]
    public void A_full_stop_releases_the_pc_until_the_password_or_the_server_resumes_and_acks_drop_the_reports()
    {
        using var rig = Locked();

        Assert.Equal(StopOutcome.Opened, rig.Stop.TryStop(Password, StopMode.Full, null).Outcome);
        rig.Runtime.Tick();
        Assert.Equal(IpcType.Hide, rig.Ipc.Last!.Type);
        // A full stop plans Release rather than a timed unlock.
        Assert.Equal(Core.Planning.PlannedAction.Release, rig.Runtime.CurrentAction);

        rig.Clock.Advance(TimeSpan.FromSeconds(1));
        Assert.Equal(StopOutcome.Opened, rig.Stop.TryResume(Password).Outcome);
        rig.Runtime.Tick();
        Assert.Equal(IpcType.Show, rig.Ipc.Last!.Type);

        rig.Clock.Advance(TimeSpan.FromSeconds(1));
        rig.Stop.TryStop(Password, StopMode.Pause, 60);
        rig.Clock.Advance(TimeSpan.FromSeconds(1));
        // A server resume ends the pause at once, without a tick, and is reported like a password
        // resume.
        rig.Runtime.OnResumeProgram();
        Assert.Equal(IpcType.Show, rig.Ipc.Last!.Type);
        Assert.Equal(2, rig.Recorded.Of<ProgramResumedMessage>().Count());

        var reports = rig.Recorded.Sent.Count;
        foreach (var stopped in rig.Recorded.Of<ProgramStoppedMessage>())
            rig.Runtime.OnStopAck(new StopAckMessage(stopped.At));
        rig.Runtime.OnLinkEstablished();
        // Once every stop report is acked by its At, relinking resends only the two ProgramResumed
        // reports.
        Assert.Equal(["programResumed", "programResumed"], rig.Recorded.Sent.Skip(reports).Select(s => s.Name));
    }

    [Fact]
    public void A_wrong_password_counts_towards_the_lockout_the_emergency_codes_share()
    {
        using var rig = Locked();

        Assert.Equal(StopOutcome.Wrong, rig.Stop.TryStop("not-the-one", StopMode.Pause, 30).Outcome);
        Assert.Equal(StopOutcome.BadFormat, rig.Stop.TryStop(Password, StopMode.Pause, 45).Outcome);
        Assert.Equal(EmergencyResult.NotAvailable, rig.Emergency.TryCode("12345678901234").Result);
        Assert.Equal(StopOutcome.Wrong, rig.Stop.TryStop("still-not-it", StopMode.Full, null).Outcome);
        // The third wrong password locks out. The badly formed 45-minute pause and the unavailable
        // code in between do not count, as the console test below also locks out after three wrong
        // passwords.
        Assert.Equal(StopOutcome.LockedOut, rig.Stop.TryStop("nor-this-one", StopMode.Full, null).Outcome);
        // The emergency code now sees the same lockout.
        Assert.Equal(EmergencyResult.LockedOut, rig.Emergency.TryCode("12345678901234").Result);
    }

    /// <summary>
    /// Answers a resume by calling the controller in the same process.
    /// </summary>
    private sealed class ControllerChannel(StopController stop) : IResumeChannel
    {
        public Task<StopAttempt> ResumeAsync(string password, CancellationToken cancellation) =>
            Task.FromResult(stop.TryResume(password));
    }

    /// <summary>
    /// Throws TimeoutException, as a channel that cannot reach the service would.
    /// </summary>
    private sealed class UnreachableChannel : IResumeChannel
    {
        public Task<StopAttempt> ResumeAsync(string password, CancellationToken cancellation) =>
            throw new TimeoutException();
    }

    [Fact]
    public async Task The_admin_console_prints_done_wrong_wait_and_unavailable_with_their_exit_codes()
    {
        using var rig = Locked();
        rig.Stop.TryStop(Password, StopMode.Full, null);
        var channel = new ControllerChannel(rig.Stop);

        // Runs the console command with a fixed typed password and returns its exit code and
        // trimmed standard output, joined by a space.
        async Task<string> Run(bool elevated, string typed, IResumeChannel through)
        {
            var output = new StringWriter();
            var code = await ResumeCommand.RunAsync(elevated, () => typed, through, output, new StringWriter());
            return $"{code} {output.ToString().Trim()}";
        }

        Assert.Equal("1 wrong", await Run(true, "not-the-one", channel));
        // An empty password is answered wrong, with exit code 1.
        Assert.Equal("1 wrong", await Run(true, "", channel));
        // Without elevation the command exits with 3 and prints nothing to standard output.
        Assert.Equal("3 ", await Run(false, Password, channel));
        Assert.Equal("2 unavailable", await Run(true, Password, new UnreachableChannel()));
        Assert.Equal("0 done", await Run(true, Password, channel));
        // The successful resume cleared the full stop.
        Assert.Equal(StopMode.None, rig.Stop.Mode);

        rig.Stop.TryStop(Password, StopMode.Full, null);
        await Run(true, "wrong-one", channel);
        await Run(true, "wrong-two", channel);
        // The third wrong password in a row locks out for 5 minutes.
        Assert.Equal("1 wait 5 min", await Run(true, "wrong-three", channel));
        rig.Clock.Advance(TimeSpan.FromSeconds(90));
        // 90 seconds later even the right password is refused: 5 minutes minus 90 seconds leaves
        // 3.5, shown as 4 min.
        Assert.Equal("1 wait 4 min", await Run(true, Password, channel));
    }
}
