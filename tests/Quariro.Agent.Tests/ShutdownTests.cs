/*
 * Tests the shutdown command from Runtime.OnCommand through the coordinator to the recorded
 * starter calls, the countdown display and the command acks. Command builds command JSON and sends
 * it through ProtocolParser, so every command here has passed the same validation a server message
 * would. Outcomes lists the acks as id:outcome, in the order they were recorded.
 */
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Runtime;
using Quariro.Agent.Windows;

namespace Quariro.Agent.Tests;

/// <summary>The shutdown command, from the runtime through WindowsAdapter to the coordinator.</summary>
public class ShutdownTests
{
    /// <summary>
    /// ttlSec is always 60, and issuedAt is written in round-trip format.
    /// </summary>
    private static CommandMessage Command(string id, string name, DateTimeOffset issuedAt, bool force = false) =>
        ProtocolParser.ParseCommand(
            $"{{\"commandId\":\"{id}\",\"name\":\"{name}\",\"issuedAt\":\"{issuedAt:O}\",\"ttlSec\":60,\"force\":{(force ? "true" : "false")}}}")!;

    private static string[] Outcomes(Rig rig) =>
        rig.Recorded.Of<CommandAckMessage>().Select(a => $"{a.CommandId}:{a.Outcome}").ToArray();

    [Fact]
    public void A_shutdown_is_accepted_counts_down_in_a_running_session_and_an_unlock_cancels_it()
    {
        using var rig = new Rig();
        rig.Runtime.Start();
        var now = rig.Clock.WallNow;
        rig.Runtime.OnState(Rig.State(1, "unlocked", now));

        rig.Runtime.OnCommand(Command("c1", "shutdown", now));
        // The countdown appears asynchronously, so the test polls with Rig.Eventually.
        Assert.True(Rig.Eventually(() => rig.Countdown.Shown.Contains(ShutdownCoordinator.CountdownLength)));
        // A new unlocked state during the countdown cancels the pending shutdown.
        rig.Runtime.OnState(Rig.State(2, "unlocked", now));

        Assert.True(Rig.Eventually(() => Outcomes(rig).Contains("c1:cancelled")));
        Assert.Equal(["c1:accepted", "c1:cancelled"], Outcomes(rig));
        // The starter was never called, so the cancel came before any shutdown began.
        Assert.Empty(rig.Starter.Calls);
    }

    [Fact]
    public async Task A_countdown_that_runs_out_starts_the_normal_shutdown_and_a_forced_one_skips_it()
    {
        using var rig = new Rig();
        rig.Runtime.Start();
        var now = rig.Clock.WallNow;
        rig.Runtime.OnState(Rig.State(1, "unlocked", now));

        // Running the coordinator directly with a 50 ms countdown lets the countdown expire during
        // the test.
        await rig.Coordinator.RunAsync("c1", force: false, countdownLength: TimeSpan.FromMilliseconds(50));
        Assert.Equal([WindowsShutdown.Normal], rig.Starter.Calls);
        // The countdown is shown with its length, then cleared with null.
        Assert.Equal([TimeSpan.FromMilliseconds(50), null], rig.Countdown.Shown);

        rig.Runtime.OnCommand(Command("c2", "shutdown", now, force: true));
        Assert.True(Rig.Eventually(() => rig.Starter.Calls.Count == 2));
        Assert.Equal(WindowsShutdown.Forced, rig.Starter.Calls[1]);
        // A forced command adds no countdown entry and calls the starter with Forced.
        Assert.Equal(2, rig.Countdown.Shown.Count);
        // Each of the two shutdowns sent one stopping event.
        Assert.Equal(2, rig.Recorded.Sent.Count(s => s.Name == "stopping"));
    }

    [Fact]
    public void A_repeated_id_is_duplicate_another_name_rejected_and_an_old_command_expired()
    {
        using var rig = new Rig();
        rig.Runtime.Start();
        var now = rig.Clock.WallNow;
        rig.Runtime.OnState(Rig.State(1, "locked", now));

        rig.Runtime.OnCommand(Command("c1", "shutdown", now));
        rig.Runtime.OnCommand(Command("c1", "shutdown", now));
        rig.Runtime.OnCommand(Command("c2", "restart", now));
        // Issued two minutes ago with a 60-second ttl, c3 has expired.
        rig.Runtime.OnCommand(Command("c3", "shutdown", now.AddMinutes(-2)));

        Assert.Equal(["c1:accepted", "c1:duplicate", "c2:rejected", "c3:expired"], Outcomes(rig));
        // In a locked session the accepted c1 goes on to the starter; it is the only one that
        // does.
        Assert.True(Rig.Eventually(() => rig.Starter.Calls.Count == 1));
    }
}
