/*
 * Tests a supervisor that keeps an overlay process running, using in-memory fakes for the overlay,
 * its launcher and the session locker, with a manually advanced clock. The first test ends an
 * overlay and expects one tick to relaunch it and raise one tamper report. The second test makes
 * every launch throw. It expects five failures within a minute to lock and sign out only while the
 * planned action is Lock, and it expects tamper reports to be throttled across the two bursts.
 */
using Quariro.Agent.Core.Planning;
using Quariro.Agent.Core.Supervision;

namespace Quariro.Agent.Tests;

/// <summary>Overlay supervision, with the process launcher and the session locker faked at the OS edge.</summary>
public class SupervisorTests
{
    /// <summary>
    /// Kill only sets HasExited, while Exit also raises Exited, so a test can mimic the process
    /// ending on its own.
    /// </summary>
    private sealed class Overlay : IOverlayProcess
    {
        public event Action? Exited;
        public bool HasExited { get; private set; }
        public void Kill() => HasExited = true;
        public void Exit() { HasExited = true; Exited?.Invoke(); }
    }

    private sealed class Launcher : IOverlayLauncher
    {
        public readonly List<Overlay> Launched = new();
        /// <summary>
        /// When set, Launch throws before recording anything, so Launched holds only the overlays
        /// that started.
        /// </summary>
        public bool Fail;
        public IOverlayProcess Launch()
        {
            if (Fail) throw new InvalidOperationException("no session");
            var overlay = new Overlay();
            Launched.Add(overlay);
            return overlay;
        }
    }

    /// <summary>
    /// Lock counts each call and returns the constructor flag, so a test chooses whether locking
    /// succeeds.
    /// </summary>
    private sealed class Locker(bool locks) : ISessionLocker
    {
        public int Locks, SignOuts;
        public bool Lock() { Locks++; return locks; }
        public void SignOut() => SignOuts++;
        public bool Confirm() => true;
        public void Release() { }
    }

    [Fact]
    public void An_overlay_that_exits_is_relaunched_and_reported_as_tamper()
    {
        var launcher = new Launcher();
        var tamper = 0;
        var supervisor = new Supervisor(launcher, new Locker(true), new ManualClock(), () => PlannedAction.Lock, () => tamper++);

        supervisor.Start();
        launcher.Launched[0].Exit();
        supervisor.Tick();

        Assert.Equal(2, launcher.Launched.Count);
        Assert.True(supervisor.IsRunning);
        Assert.Equal(1, tamper);
        Assert.Equal(0, supervisor.FallbackCount);
    }

    [Fact]
    public void Five_failures_in_a_minute_fall_back_to_the_lock_screen_only_while_locked_and_tamper_is_throttled()
    {
        var clock = new ManualClock();
        var launcher = new Launcher { Fail = true };
        PlannedAction? mode = PlannedAction.Unlock;
        var tamper = 0;
        var locker = new Locker(false);
        var supervisor = new Supervisor(launcher, locker, clock, () => mode, () => tamper++);

        supervisor.Start();
        // Five failed launches, one second apart, while the planned action is Unlock: no lock is
        // expected and only one tamper report.
        for (var i = 0; i < 5; i++) { clock.Advance(TimeSpan.FromSeconds(1)); supervisor.Tick(); }
        Assert.Equal(0, locker.Locks);
        Assert.Equal(1, tamper);

        mode = PlannedAction.Lock;
        // The 61-second jump leaves the first five failures more than a minute behind, so the next
        // five form a fresh burst.
        clock.Advance(TimeSpan.FromSeconds(61));
        for (var i = 0; i < 5; i++) { clock.Advance(TimeSpan.FromSeconds(1)); supervisor.Tick(); }

        Assert.Equal(1, supervisor.FallbackCount);
        // This locker reports a failed lock, and the test expects exactly one sign-out alongside
        // the single lock attempt.
        Assert.Equal((1, 1), (locker.Locks, locker.SignOuts));
        // The second burst adds only one more tamper report.
        Assert.Equal(2, tamper);
    }
}
