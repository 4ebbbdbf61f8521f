using Quariro.Agent.Core.Supervision;

namespace Quariro.Agent.Windows.Ipc;

/// <summary>Boundary for sending messages to the connected UI app.</summary>
public interface IIpcOutbox
{
    /// <summary>Sends a message to the connected client, if any.</summary>
    void Send(IpcMessage message);
}
