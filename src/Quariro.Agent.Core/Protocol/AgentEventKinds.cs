namespace Quariro.Agent.Core.Protocol;

/// <summary>
/// The kinds of event the agent reports to the server.
/// </summary>
public static class AgentEventKinds
{
    public const string TimeUpLock = "time-up-lock";
    public const string Boot = "boot";
    public const string Tamper = "tamper";
    /// <summary>
    /// This event also has its own message, SendEmergencyUsed, on the outbox.
    /// </summary>
    public const string EmergencyUsed = "emergency-used";
    public const string UpdateFailed = "update-failed";
}
