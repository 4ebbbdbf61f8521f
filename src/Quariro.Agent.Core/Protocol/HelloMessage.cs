using Quariro.Agent.Core.Hardening;

namespace Quariro.Agent.Core.Protocol;

/// <summary>
/// hello envelope.
/// </summary>
public sealed record HelloMessage(int Protocol, string Platform, string AgentVersion, string InstallId,
    DoctorReport? Hardening = null);
