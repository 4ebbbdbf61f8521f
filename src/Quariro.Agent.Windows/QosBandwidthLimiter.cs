namespace Quariro.Agent.Windows;

using System.Globalization;
using Quariro.Agent.Core.Platform;

/// Throughput is metered by a default QoS policy that names no application, process or port, so it applies to all traffic of the machine.
public sealed class QosBandwidthLimiter : IBandwidthLimiter
{
    public const string PolicyName = "QuariroAgentLimit";

    private readonly IPowerShellRunner _powershell;

    public QosBandwidthLimiter(IPowerShellRunner powershell)
    {
        _powershell = powershell;
    }

    public void Apply(int kbps)
    {
        if (!BandwidthRange.IsValid(kbps)) throw new ArgumentOutOfRangeException(nameof(kbps));

        // The long product cannot overflow. For example, 2000 kbps becomes 2000000 bits per
        // second.
        var bits = ((long)kbps * 1000).ToString(CultureInfo.InvariantCulture);

        // Remove before add, so an earlier value never survives next to the new one.
        var ok = _powershell.Run(
            $"{RemoveScript}; New-NetQosPolicy -Name '{PolicyName}' -Default -ThrottleRateActionBitsPerSecond {bits} -ErrorAction Stop | Out-Null");
        if (!ok) throw new InvalidOperationException("The speed limit could not be applied.");
    }

    public void Clear()
    {
        // The result is ignored, so clearing when no policy exists does not fail.
        _powershell.Run(RemoveScript);
    }

    /// <summary>
    /// SilentlyContinue keeps a missing policy from failing the removal step in Apply as well.
    /// </summary>
    public static string RemoveScript => $"Remove-NetQosPolicy -Name '{PolicyName}' -Confirm:$false -ErrorAction SilentlyContinue";
}
