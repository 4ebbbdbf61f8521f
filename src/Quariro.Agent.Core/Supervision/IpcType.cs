namespace Quariro.Agent.Core.Supervision;

/// <summary>
/// The message types exchanged with the overlay over IPC.
/// </summary>
public enum IpcType
{
    Show,
    Hide,
    Warn,
    Ping,
    Pair,
    Emergency,
    /// <summary>
    /// Each result type answers the request type of the same name.
    /// </summary>
    EmergencyResult,
    Stop,
    StopResult,
    Resume,
    ResumeResult,
    Session,
    Connection
}
