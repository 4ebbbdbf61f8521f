/*
 * Drives state messages carrying speedLimitKbps through a Rig whose limiter is QosBandwidthLimiter
 * over a recording PowerShell fake, then checks the scripts it ran and the acks the runtime sent.
 * Kilobits per second become bits per second by a factor of 1000, so 2000 gives 2000000.
 */
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Windows;

namespace Quariro.Agent.Tests;

/// <summary>The speed limit, from the runtime through WindowsAdapter to the QoS policy script.</summary>
public class BandwidthTests
{
    /// <summary>
    /// Records each script unless Throws is set; Succeeds decides the result, but the remove script
    /// always reports success, so only applying a limit can fail.
    /// </summary>
    private sealed class PowerShell : IPowerShellRunner
    {
        public readonly List<string> Scripts = new();
        public bool Succeeds = true;
        public bool Throws;
        public bool Run(string script)
        {
            if (Throws) throw new System.ComponentModel.Win32Exception();
            Scripts.Add(script);
            return Succeeds || script == QosBandwidthLimiter.RemoveScript;
        }
    }

    [Fact]
    public void A_limit_applies_the_qos_policy_in_bits_per_second_and_out_of_range_or_release_removes_it()
    {
        var powershell = new PowerShell();
        using var rig = new Rig(limiter: new QosBandwidthLimiter(powershell));
        rig.Runtime.Start();
        var now = rig.Clock.WallNow;

        rig.Runtime.OnState(Rig.State(1, "unlocked", now, ",\"speedLimitKbps\":2000"));
        Assert.Contains("-ThrottleRateActionBitsPerSecond 2000000 ", powershell.Scripts.Last());

        // A limit of 10 is out of range, so the policy is removed rather than applied.
        rig.Runtime.OnState(Rig.State(2, "unlocked", now, ",\"speedLimitKbps\":10"));
        Assert.Equal(QosBandwidthLimiter.RemoveScript, powershell.Scripts.Last());

        rig.Runtime.OnState(Rig.State(3, "locked", now, ",\"speedLimitKbps\":512"));
        Assert.Contains("-ThrottleRateActionBitsPerSecond 512000 ", powershell.Scripts.Last());
        var count = powershell.Scripts.Count;
        // Release with a limit still set runs exactly one script, the remove.
        rig.Runtime.OnState(Rig.State(4, "released", now, ",\"speedLimitKbps\":512"));
        Assert.Equal([QosBandwidthLimiter.RemoveScript], powershell.Scripts.Skip(count));

        // Out-of-range limits and the release are acked as applied, not failed.
        Assert.All(rig.Recorded.Of<AckMessage>(), ack => Assert.Equal("applied", ack.Reason));
    }

    [Fact]
    public void A_failed_script_makes_the_pass_report_failed_and_the_next_pass_tries_again()
    {
        var powershell = new PowerShell { Succeeds = false };
        using var rig = new Rig(limiter: new QosBandwidthLimiter(powershell));
        rig.Runtime.Start();

        rig.Runtime.OnState(Rig.State(1, "locked", rig.Clock.WallNow, ",\"speedLimitKbps\":1000"));
        Assert.Equal("failed", rig.Recorded.Of<AckMessage>().Single().Reason);

        powershell.Succeeds = true;
        // The failed limit stays pending, so a plain tick with no new state reruns the script.
        rig.Runtime.Tick();
        Assert.Contains("-ThrottleRateActionBitsPerSecond 1000000 ", powershell.Scripts.Last());
    }

    [Fact]
    public void A_revoke_whose_release_failed_is_released_on_the_next_tick()
    {
        var powershell = new PowerShell { Throws = true };
        using var rig = new Rig(limiter: new QosBandwidthLimiter(powershell));
        rig.Runtime.Start();

        // The runner throws before recording, so nothing is recorded here; after the next tick
        // removes the policy, the action is Release.
        rig.Runtime.OnRevoked();
        Assert.Empty(powershell.Scripts);

        powershell.Throws = false;
        rig.Runtime.Tick();
        Assert.Equal([QosBandwidthLimiter.RemoveScript], powershell.Scripts);
        Assert.Equal(Core.Planning.PlannedAction.Release, rig.Runtime.CurrentAction);
    }
}
