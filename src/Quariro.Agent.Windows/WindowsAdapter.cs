namespace Quariro.Agent.Windows;

using Quariro.Agent.Core.Platform;
using Quariro.Agent.Core.Runtime;

/// Composes the platform port. Lock and warning show the overlay; bandwidth is capped only when a limiter is supplied, and the capabilities say so.
public sealed class WindowsAdapter : IPlatformAdapter
{
    private readonly IOverlay _overlay;
    private readonly ShutdownCoordinator _shutdown;
    private readonly IBandwidthLimiter? _limiter;

    public WindowsAdapter(IOverlay overlay, ShutdownCoordinator shutdown, IBandwidthLimiter? limiter = null)
    {
        _overlay = overlay;
        _shutdown = shutdown;
        _limiter = limiter;
        // Capabilities is fixed at construction. It reports bandwidth support exactly when a
        // limiter was supplied.
        Capabilities = new PlatformCapabilities(limiter is not null);
    }

    public PlatformCapabilities Capabilities { get; }

    public void Lock() => _overlay.Show();

    public void Unlock() => _overlay.Hide();

    public void ShowWarning(TimeSpan untilLock) => _overlay.Warn(untilLock);

    public void SetBandwidth(int? kbps)
    {
        // Without a limiter the request is dropped without an error. Capabilities already reports
        // bandwidth as unsupported.
        if (_limiter is null) return;

        // A null limit removes the cap, and any number replaces it.
        if (kbps is { } limit) _limiter.Apply(limit);
        else _limiter.Clear();
    }

    public void RequestShutdown(string commandId, bool force)
    {
        // Fire and observe: the machine powers down concurrently, so the loop must keep beating rather than wait for the task that causes its own death.
        _ = ObserveAsync(commandId, force);
    }

    private async Task ObserveAsync(string commandId, bool force)
    {
        // Catching everything keeps the discarded task from ever faulting unobserved.
        try
        {
            await _shutdown.RunAsync(commandId, force);
        }
        catch (Exception)
        {
            // The loop reports its own ack from whatever result the run recorded.
        }
    }
}
