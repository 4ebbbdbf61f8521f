namespace Quariro.Agent.Core.Protocol;

/// <summary>
/// How an agent connection closes.
/// </summary>
public static class CloseReason
{
    /// <remarks>The user unpaired this device.</remarks>
    public const string Revoked = "revoked";

    /// <remarks>Another connection took this device's place.</remarks>
    public const string Replaced = "replaced";

    /// <remarks>The credential was not accepted.</remarks>
    public const string Invalid = "invalid";

    public const string Shutdown = "shutdown";

    /// <remarks>The peer went silent and was evicted.</remarks>
    public const string Silent = "silent";
}
