using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Runtime;

namespace Quariro.Agent.Core.Net;

/// <summary>
/// Envoi des messages de l'agent par le transport. Les envois sont lancés sans
/// attente ; une erreur de transport est ignorée.
/// </summary>
public sealed class TransportOutbox : IAgentOutbox
{
    private readonly IAgentTransport _transport;

    public TransportOutbox(IAgentTransport transport) => _transport = transport;

    public void SendAck(AckMessage message) => Fire("ack", message);

    public void SendCommandAck(CommandAckMessage message) => Fire("commandAck", message);

    public void SendEvent(AgentEventMessage message) => Fire("event", message);

    public void SendEmergencyUsed(EmergencyUsedMessage message) => Fire("emergencyUsed", message);

    public void SendProgramStopped(ProgramStoppedMessage message) => Fire("programStopped", message);

    public void SendProgramResumed(ProgramResumedMessage message) => Fire("programResumed", message);

    /// <summary>
    /// Unlike the other sends, this one can be awaited. A TransportException, including
    /// not-connected, is swallowed.
    /// </summary>
    public async Task SendStoppingAsync()
    {
        try { await _transport.SendAsync("stopping", new { }); }
        catch (TransportException)
        {
            // Fermeture en cours : rien à faire.
        }
    }

    /// <summary>
    /// The task is discarded, so callers return at once and never see a send failure.
    /// </summary>
    private void Fire(string name, object payload) => _ = SendQuietly(name, payload);

    private async Task SendQuietly(string name, object payload)
    {
        // A not-connected or failed send drops the message. There is no retry or queue.
        try { await _transport.SendAsync(name, payload); }
        catch (TransportException)
        {
            // Transport tombé : le message est abandonné.
        }
    }
}
