namespace Quariro.Agent.Core.Protocol;

/// <summary>
/// The protocol version, the Socket.IO namespace and the platform name this agent connects with.
/// </summary>
public static class ProtocolInfo
{
    public const int Version = 1;
    public const string Namespace = "/agent";
    public const string Platform = "windows";
}
