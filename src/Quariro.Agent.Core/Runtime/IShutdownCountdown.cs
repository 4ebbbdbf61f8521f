namespace Quariro.Agent.Core.Runtime;

/// <summary>
/// The countdown the user sees before a shutdown.
/// </summary>
public interface IShutdownCountdown
{
    void Show(TimeSpan duration);
    void Close();
}
