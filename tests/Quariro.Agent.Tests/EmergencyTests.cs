/*
 * Uses a Rig locked by state seq 1 and given three hashes from index 100, the middle one
 * malformed, then drives codes through EmergencyController and time through the ManualClock.
 */
using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Supervision;

namespace Quariro.Agent.Tests;

/// <summary>Emergency codes: hashes from the server, the window, the report and the lockout.</summary>
public class EmergencyTests
{
    private static Rig Locked()
    {
        var rig = new Rig();
        rig.Runtime.Start();
        rig.Runtime.OnState(Rig.State(1, "locked", rig.Clock.WallNow));
        rig.Runtime.OnEmergencyHashes(ProtocolParser.ParseEmergencyHashes(
            $"{{\"fromIndex\":100,\"hashes\":[\"{Rig.Hash("12345678901234")}\",\"scrypt$bad\",\"{Rig.Hash("55556666777788")}\"]}}")!);
        return rig;
    }

    [Fact]
    public void A_typed_code_opens_a_window_that_unlocks_the_pc_and_is_reported_once_and_not_taken_again()
    {
        using var rig = Locked();

        // Dashes and spaces between the digits are accepted; the tick after opening hides the
        // overlay.
        Assert.Equal(EmergencyResult.Opened, rig.Emergency.TryCode("1234-5678 9012 34").Result);
        rig.Runtime.Tick();

        Assert.Equal(IpcType.Hide, rig.Ipc.Last!.Type);
        Assert.Equal(100, Assert.Single(rig.Recorded.Of<EmergencyUsedMessage>()).Index);
        // A used code is refused as Wrong; a new link sends the use report again, so index 100
        // appears twice.
        Assert.Equal(EmergencyResult.Wrong, rig.Emergency.TryCode("12345678901234").Result);
        rig.Runtime.OnLinkEstablished();
        Assert.Equal([100, 100], rig.Recorded.Of<EmergencyUsedMessage>().Select(m => m.Index));

        // The window lasts an hour: at 59:59 the overlay is still hidden, and at 60:01 it shows
        // again.
        rig.Clock.Advance(TimeSpan.FromMinutes(60) - TimeSpan.FromSeconds(1));
        rig.Runtime.Tick();
        Assert.Equal(IpcType.Hide, rig.Ipc.Last!.Type);
        rig.Clock.Advance(TimeSpan.FromSeconds(2));
        rig.Runtime.Tick();
        Assert.Equal(IpcType.Show, rig.Ipc.Last!.Type);

        // The malformed entry at 101 keeps its place, so the code after it is reported as 102.
        Assert.Equal(EmergencyResult.Opened, rig.Emergency.TryCode("55556666777788").Result);
        Assert.Equal(102, rig.Recorded.Of<EmergencyUsedMessage>().Last().Index);
    }

    [Fact]
    public void Three_misses_lock_entry_out_for_five_minutes_across_a_new_lockout_over_the_same_file()
    {
        using var rig = Locked();

        // The badly formatted try is not a miss: the third wrong code, not the third attempt,
        // returns LockedOut with 300 seconds.
        Assert.Equal(EmergencyResult.Wrong, rig.Emergency.TryCode("00000000000000").Result);
        Assert.Equal(EmergencyResult.BadFormat, rig.Emergency.TryCode("123").Result);
        Assert.Equal(EmergencyResult.Wrong, rig.Emergency.TryCode("00000000000001").Result);
        Assert.Equal(new EmergencyAttempt(EmergencyResult.LockedOut, 300), rig.Emergency.TryCode("00000000000002"));
        Assert.Equal(EmergencyResult.LockedOut, rig.Emergency.TryCode("12345678901234").Result);

        // A second EntryLockout over the same file sees the lockout, so it is kept on disk; after
        // five minutes it has lapsed and a correct code opens.
        var again = new EntryLockout(new FileLockoutStore(Path.Combine(rig.Folder, "entry-lockout.json")), rig.Clock);
        Assert.True(again.IsLockedOut);
        rig.Clock.Advance(TimeSpan.FromMinutes(5));
        Assert.False(again.IsLockedOut);
        Assert.Equal(EmergencyResult.Opened, rig.Emergency.TryCode("12345678901234").Result);
    }
}
