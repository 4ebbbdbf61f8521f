using Quariro.Agent.Core.Runtime;
using Quariro.Agent.Core.Supervision;
using Quariro.Agent.Windows.Ipc;

namespace Quariro.Agent.App;

/// <summary>Forwards the shutdown countdown to the overlay over its pipe.</summary>
internal sealed class IpcCountdown : IShutdownCountdown
{
    private readonly PipeIpcServer _server;

    public IpcCountdown(PipeIpcServer server) => _server = server;

    public void Show(TimeSpan duration)
    {
        // Fractions are truncated, so 59.9 s is sent as 59.
        _server.Send(new IpcMessage(
            IpcType.Warn, SecondsLeft: (int)duration.TotalSeconds, Code: "shutdown"));
    }

    /// <summary>
    /// Zero seconds on the same shutdown warning tells the overlay to close the countdown.
    /// </summary>
    public void Close() =>
        _server.Send(new IpcMessage(IpcType.Warn, SecondsLeft: 0, Code: "shutdown"));
}
