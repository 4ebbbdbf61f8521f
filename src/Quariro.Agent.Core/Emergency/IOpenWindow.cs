using Quariro.Agent.Core.Infrastructure;

namespace Quariro.Agent.Core.Emergency;

/// <summary>How an attempt to open a stop ended.</summary>
public enum StopOutcome { Opened, Wrong, LockedOut, NotAvailable, BadFormat }

/// <summary>One, and only one, stop at a time.</summary>
public enum StopMode { None, Pause, Full }

/// <summary>
/// The protective window's host-side view. The overlay owns it; the agent reaches it here, to end it, or
/// asks whether one is up at all.
/// </summary>
public interface IOpenWindow
{
    bool IsActive { get; }
    /// <summary>
    /// The overlay owns the window; this only reaches it from the agent's side.
    /// </summary>
    void End();
}
