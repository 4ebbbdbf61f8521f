namespace Quariro.Agent.Core.Supervision;

/// <summary>
/// Starts the overlay process.
/// </summary>
public interface IOverlayLauncher
{
    IOverlayProcess Launch();
}

/// <summary>
/// A running overlay, as the supervisor watches it.
/// </summary>
public interface IOverlayProcess
{
    /// <summary>
    /// Subscribe first, then check HasExited, so an exit that happens before subscribing is not
    /// missed.
    /// </summary>
    event Action? Exited;
    bool HasExited { get; }
    void Kill();
}
