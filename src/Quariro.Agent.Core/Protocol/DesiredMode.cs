using System.Text.Json.Serialization;

namespace Quariro.Agent.Core.Protocol;

/// <summary>
/// The mode the server wants the device in.
/// </summary>
public enum DesiredMode
{
    /// <summary>Not in the state message. It is produced by state validation.</summary>
    Unknown,
    /// <summary>
    /// Unknown sits before this as zero, so an unset value never reads as Locked.
    /// </summary>
    Locked,
    Unlocked,
    Released
}
