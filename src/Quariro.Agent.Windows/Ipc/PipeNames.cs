namespace Quariro.Agent.Windows.Ipc;

/// <summary>Names of the agent's pipe endpoints.</summary>
public static class PipeNames
{
    /// <summary>Overlay pipe.</summary>
    public const string Overlay = "quariro-agent-overlay";

    /// <summary>Unblock and restore pipe.</summary>
    public const string Admin = "quariro-agent-admin";
}
