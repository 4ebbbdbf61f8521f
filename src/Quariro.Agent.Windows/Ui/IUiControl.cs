using Quariro.Agent.Core.Emergency;

namespace Quariro.Agent.Windows.Ui;

/// <summary>The UI's emergency call gate.</summary>
public interface IEmergencyGateway
{
    /// <summary>Try the digits and get back the emergency result.</summary>
    Task<EmergencyAttempt> TryAsync(string digits);
}

/// <summary>
/// The call to unblock and restore from the panel: passes a stop request on and reports whether it
/// was accepted.
/// </summary>
public interface IStopGateway
{
    /// <summary>Sends the stop request and returns the agent's result.</summary>
    Task<StopAttempt> TryAsync(StopRequest request);
}
