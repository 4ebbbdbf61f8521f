using Quariro.Agent.Core.Emergency;

namespace Quariro.Agent.Windows.Ui;

/// <summary>
/// Production loopback gateway: the panel IS the Quariro process, the
/// controller lives here (single-owner discipline — the panel's pipe
/// service never runs).
/// </summary>
public sealed class DirectEmergencyGateway : IEmergencyGateway
{
    private readonly EmergencyController _controller;

    public DirectEmergencyGateway(EmergencyController controller) =>
        _controller = controller;

    /// <summary>
    /// TryCode runs off the caller's thread, so the UI stays responsive. Its exceptions surface at
    /// the caller's await.
    /// </summary>
    public Task<EmergencyAttempt> TryAsync(string digits) =>
        Task.Run(() => _controller.TryCode(digits));
}
