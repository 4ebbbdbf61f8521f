namespace Quariro.Agent.Core.Platform;

/// <summary>
/// The platform seam. The protocol and planner above it are platform-agnostic; everything OS-shaped
/// lives behind this interface.
/// </summary>
public interface IPlatformAdapter
{
    /// <summary>
    /// Check Capabilities first: Lock throws only when the platform supports it but refused.
    /// </summary>
    PlatformCapabilities Capabilities { get; }

    /// <summary>Blocks until the action is honoured. Throws if the platform supports it but refused.</summary>
    void Lock();

    void Unlock();
    /// <summary>
    /// The span is the time remaining until the lock, not a clock time.
    /// </summary>
    void ShowWarning(TimeSpan untilLock);

    /// <summary>Null clears the cap.</summary>
    void SetBandwidth(int? kbps);

    /// <summary>
    /// Asks the platform to begin an orderly sign-out for a server-directed shutdown or restart. The
    /// caller reports the command outcome separately: an OS refusal is an execution answer, not a
    /// protocol rejection of a schema-valid command.
    /// </summary>
    void RequestShutdown(string commandId, bool force);
}
