/*
 * Tests how Runtime turns desired-state messages into overlay IPC messages and acks, drives the
 * lock-at warning and time-up lock from the rig's clock, restores state after a restart and reacts
 * to the wall clock being set back. Assigning Clock.WallNow shifts only the wall time, while
 * Advance moves the clock the runtime measures elapsed time by. This lets the tests stage a
 * rollback that stays within the tolerance and one that goes past it.
 */
using Quariro.Agent.Core.Infrastructure;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Supervision;

namespace Quariro.Agent.Tests;

/// <summary>The desired state: the overlay, the acks, the lock-at countdown, the cache and the clock.</summary>
public class StateTests
{
    /// <summary>
    /// Lists the acks as seq:reason, in the order they were sent.
    /// </summary>
    private static string[] Reasons(Rig rig) => rig.Recorded.Of<AckMessage>().Select(a => $"{a.Seq}:{a.Reason}").ToArray();

    [Fact]
    public void Locked_unlocked_and_released_reach_the_overlay_and_are_acked_applied()
    {
        using var rig = new Rig();
        rig.Runtime.Start();
        var now = rig.Clock.WallNow;

        rig.Runtime.OnState(Rig.State(1, "locked", now));
        Assert.Equal(new IpcMessage(IpcType.Show, "Lounge", "PC-7", "en"), rig.Ipc.Last);
        rig.Runtime.OnState(Rig.State(2, "unlocked", now));
        Assert.Equal(IpcType.Hide, rig.Ipc.Last!.Type);
        rig.Runtime.OnState(Rig.State(3, "locked", now));
        Assert.Equal(IpcType.Show, rig.Ipc.Last!.Type);
        rig.Runtime.OnState(Rig.State(4, "released", now));
        Assert.Equal(IpcType.Hide, rig.Ipc.Last!.Type);

        // Locked sends Show, while unlocked and released both send Hide; each state is acked
        // applied.
        Assert.Equal(["1:applied", "2:applied", "3:applied", "4:applied"], Reasons(rig));
    }

    [Fact]
    public void A_repeated_or_older_seq_is_stale_and_an_unknown_mode_is_rejected_without_touching_the_screen()
    {
        using var rig = new Rig();
        rig.Runtime.Start();
        var now = rig.Clock.WallNow;
        rig.Runtime.OnState(Rig.State(5, "unlocked", now));
        // Counts the IPC messages sent so far, so the later refused states can be shown to send
        // none.
        var shown = rig.Ipc.Sent.Count;

        rig.Runtime.OnState(Rig.State(5, "locked", now));
        rig.Runtime.OnState(Rig.State(4, "locked", now));
        // An equal seq (5) and an older one (4) are stale, and the unknown mode "sleeping" is
        // rejected.
        rig.Runtime.OnState(Rig.State(6, "sleeping", now));

        Assert.Equal(["5:applied", "5:stale", "4:stale", "6:rejected"], Reasons(rig));
        Assert.Equal(shown, rig.Ipc.Sent.Count);
    }

    [Fact]
    public void An_unlocked_state_with_lockAt_warns_once_at_warnAt_then_locks_with_time_up_lock()
    {
        using var rig = new Rig();
        rig.Runtime.Start();
        var now = rig.Clock.WallNow;
        // The warning is due at +5 minutes and the lock at +10.
        rig.Runtime.OnState(Rig.State(1, "unlocked", now,
            $",\"warnAt\":\"{now.AddMinutes(5):O}\",\"lockAt\":\"{now.AddMinutes(10):O}\""));
        Assert.Equal(IpcType.Hide, rig.Ipc.Last!.Type);

        // At 4 minutes, before warnAt, the overlay stays hidden.
        rig.Clock.Advance(TimeSpan.FromMinutes(4));
        rig.Runtime.Tick();
        Assert.Equal(IpcType.Hide, rig.Ipc.Last!.Type);

        rig.Clock.Advance(TimeSpan.FromMinutes(1));
        rig.Runtime.Tick();
        rig.Runtime.Tick();
        var warnings = rig.Ipc.Sent.Where(m => m.Type == IpcType.Warn).ToList();
        // Two ticks at 5 minutes give a single warning: 10 − 5 = 5 minutes, so 300 seconds are
        // left until lockAt.
        Assert.Equal(300, Assert.Single(warnings).SecondsLeft);
        // The warning sends no agent event.
        Assert.Empty(rig.Recorded.Of<AgentEventMessage>());

        // The wall clock set back within the tolerance gives no time back: the monotonic figure locks.
        rig.Clock.Advance(TimeSpan.FromMinutes(5));
        rig.Clock.WallNow -= TimeSpan.FromMinutes(4);
        rig.Runtime.Tick();
        // The second tick sends no second event; exactly one time-up-lock follows.
        rig.Runtime.Tick();
        Assert.Equal(IpcType.Show, rig.Ipc.Last!.Type);
        Assert.Equal("time-up-lock", Assert.Single(rig.Recorded.Of<AgentEventMessage>()).Kind);
    }

    [Fact]
    public void An_unlinked_pc_stays_released_across_ticks_until_a_token_is_stored_and_an_unreadable_link_locks()
    {
        // A credential store with no token stored.
        using var unlinked = new Rig(credentials: new InMemoryCredentialStore());
        unlinked.Runtime.Start();
        unlinked.Clock.Advance(TimeSpan.FromSeconds(1));
        unlinked.Runtime.Tick();
        unlinked.Runtime.Tick();
        // Ticks after Start send nothing more; the only message is the Hide from Start.
        Assert.Equal(IpcType.Hide, Assert.Single(unlinked.Ipc.Sent).Type);

        unlinked.Credentials.SetToken("token-paired");
        // The next tick picks up the stored token and locks.
        unlinked.Runtime.Tick();
        Assert.Equal(IpcType.Show, unlinked.Ipc.Last!.Type);

        // A link that cannot be read locks rather than releasing.
        using var unreadable = new Rig(credentials: new InMemoryCredentialStore { LinkUnreadable = true });
        unreadable.Runtime.Start();
        unreadable.Runtime.Tick();
        Assert.Equal(IpcType.Show, Assert.Single(unreadable.Ipc.Sent).Type);
    }

    [Fact]
    public void A_restart_over_the_same_state_file_restores_the_picture()
    {
        using var first = new Rig();
        first.Runtime.Start();
        first.Runtime.OnState(Rig.State(1, "unlocked", first.Clock.WallNow));

        // A second rig over the first one's folder and clock: Start alone sends Hide, taken from
        // the saved unlocked state.
        var restarted = new Rig(first.Folder, first.Clock);
        restarted.Runtime.Start();

        Assert.Equal(IpcType.Hide, Assert.Single(restarted.Ipc.Sent).Type);
    }

    [Fact]
    public void A_wall_clock_set_back_past_the_tolerance_sends_tamper_and_locks()
    {
        using var rig = new Rig();
        rig.Runtime.Start();
        rig.Runtime.OnState(Rig.State(1, "unlocked", rig.Clock.WallNow));
        rig.Runtime.Tick();

        // Ten minutes back is past the tolerance that four minutes stayed within, so the runtime
        // sends one tamper event and shows the overlay.
        rig.Clock.WallNow -= TimeSpan.FromMinutes(10);
        rig.Runtime.Tick();

        Assert.Equal("tamper", Assert.Single(rig.Recorded.Of<AgentEventMessage>()).Kind);
        Assert.Equal(IpcType.Show, rig.Ipc.Last!.Type);
        Assert.True(rig.Runtime.IsTampered);
    }
}
