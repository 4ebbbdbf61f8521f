namespace Quariro.Agent.Windows;

using Quariro.Agent.Core.Runtime;

/// The shutdown.exe calls for a normal and a forced power-off after a short grace period.
public static class WindowsShutdown
{
    /// <summary>
    /// /t 5 waits five seconds before powering off.
    /// </summary>
    public static readonly ShutdownCall Normal = new("shutdown.exe", ["/s", "/t", "5"]);

    /// <summary>
    /// /f also closes running applications, so they cannot hold up the power-off.
    /// </summary>
    public static readonly ShutdownCall Forced = new("shutdown.exe", ["/s", "/f", "/t", "5"]);
}
