namespace Quariro.Agent.Core.Runtime;

/// <summary>Everything the agent tells the server, behind one seam: the transport underneath it, whatever
/// it happens to be.</summary>
public interface IAgentOutbox
{
    /// <summary>
    /// Answers a plan with a reason from AckReasons; answers to commands go through SendCommandAck
    /// instead.
    /// </summary>
    void SendAck(Protocol.AckMessage message);

    /// <summary>The device's answer to one command it received.</summary>
    void SendCommandAck(Protocol.CommandAckMessage message);

    void SendEvent(Protocol.AgentEventMessage message);
    void SendEmergencyUsed(Protocol.EmergencyUsedMessage message);

    /// <summary>
    /// One message for each edge of a stop.
    /// </summary>
    void SendProgramStopped(Protocol.ProgramStoppedMessage message);
    void SendProgramResumed(Protocol.ProgramResumedMessage message);

    /// <summary>Best-effort notice that the agent is shutting down in an orderly way.</summary>
    Task SendStoppingAsync();
}
