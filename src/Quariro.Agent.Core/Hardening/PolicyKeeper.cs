using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Runtime;
using Quariro.Agent.Core.Time;

namespace Quariro.Agent.Core.Hardening;

/// <summary>
/// The one-minute check.
///
/// It stops for a full Stop Now, giving the policies back, and applies them again on the first check after it resumes.
/// </summary>
public sealed class PolicyKeeper
{
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(1);
    private readonly PolicyApplier _applier;
    private readonly Func<string?> _activeSid;
    private volatile bool _suspended, _applyNext;
    /// <summary>
    /// Suspend and Tick run on different threads; the gate keeps a Tick already past its check from
    /// writing the policies again after Suspend gave them back.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Half of long.MinValue lets the first Tick pass the one-minute test without the subtraction
    /// overflowing.
    /// </summary>
    private long _last = long.MinValue / 2;

    public PolicyKeeper(PolicyApplier applier, Func<string?> activeSid) { _applier = applier; _activeSid = activeSid; }

    public bool IsSuspended => _suspended;

    public void Suspend()
    {
        lock (_gate)
        {
            _suspended = true;
            if (_activeSid() is {} sid) _applier.Restore(sid);
        }
    }

    /// <summary>
    /// _suspended is cleared last, so a Tick that sees it false also sees _applyNext set and _last
    /// reset.
    /// </summary>
    public void Resume() { _applyNext = true; _last = long.MinValue / 2; _suspended = false; }

    public void Tick(IAgentClock clock, Action reportTamper)
    {
        lock (_gate)
        {
            if (_suspended || clock.MonotonicMs - _last < Every.TotalMilliseconds) return;
            _last = clock.MonotonicMs;
            if (_activeSid() is not {} sid) return;
            try
            {
                // _applyNext is cleared only after Apply succeeds, so a refused Apply is tried again
                // on the next minute.
                if (_applyNext) { _applier.Apply(sid); _applyNext = false; }
                else if (_applier.Reapply(sid).Count > 0) reportTamper();
            }
            catch (AdministratorRefusedException) { }   // never write policy for an administrator account
        }
    }
}
