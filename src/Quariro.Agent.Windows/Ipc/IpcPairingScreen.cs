using Quariro.Agent.Core.Net;
using Quariro.Agent.Core.Supervision;

namespace Quariro.Agent.Windows.Ipc;

/// <summary>The pairing code shown to the user and the linked confirmation, routed through the UI client.</summary>
public sealed class IpcPairingScreen : IPairingScreen
{
    /// <summary>
    /// Both calls send a Pair message; the linked confirmation differs from a pairing code only by
    /// Code being "LINKED", with no device name.
    /// </summary>
    private readonly IIpcOutbox _server;

    /// <summary>Creates the screen over the server to the UI client.</summary>
    public IpcPairingScreen(IIpcOutbox server) => _server = server;

    /// <inheritdoc />
    public void ShowCode(string code, string deviceName) =>
        _server.Send(new IpcMessage(IpcType.Pair, DeviceName: deviceName, Code: code));

    /// <inheritdoc />
    public void ShowLinked() =>
        _server.Send(new IpcMessage(IpcType.Pair, Code: "LINKED"));
}
