using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Runtime;

namespace Quariro.Agent.Core.Hardening;

/// <summary>
/// What a Stop Now does to the Explorer policies: a full stop gives them back and pauses the periodic check until it
/// ends.
/// </summary>
public sealed class StopPolicyEffects : IStopEffects
{
    private readonly PolicyKeeper? _keeper;
    private readonly Action _cancelShutdown;

    public StopPolicyEffects(PolicyKeeper? keeper, Action cancelShutdown)
    {
        _keeper = keeper;
        _cancelShutdown = cancelShutdown;
    }

    public void StopStarted(StopMode mode)
    {
        // A leftover Shutdown Now timer is not allowed to power the computer off in the middle of a Stop Now.
        _cancelShutdown();
        // Only a full stop gives the policies back; with no keeper, only the shutdown is
        // cancelled.
        if (mode == StopMode.Full) _keeper?.Suspend();
    }

    public void StopEnded(StopMode mode)
    {
        // Resume makes the next check run at once and write the policies anew.
        if (mode == StopMode.Full) _keeper?.Resume();
    }
}
