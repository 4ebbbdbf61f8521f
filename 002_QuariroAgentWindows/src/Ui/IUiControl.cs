using Quariro.Agent.Core.Emergency;

namespace Quariro.Agent.Windows.Ui;

/// <summary>The UI's emergency call gate.</summary>
public interface IEmergencyGateway
{
    /// <summary>Try the digits and get back the emergency result.</summary>
    Task<EmergencyAttempt> TryAsync(string digits);
}

/// <summary>The call to unblock and restore from the panel.</summary>
public interface IStopGateway
{
    /// <summary>Sends the stop request and returns the agent's result.</summary>
    Task<StopAttempt> TryAsync(StopRequest request);
}

/// <summary>
/// Underlying values follow declaration order, 0 to 2, so reordering members changes any numeric
/// comparison or stored value.
/// </summary>
internal enum StripLevel { Normal, Warning, Critical }
