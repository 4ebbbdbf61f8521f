namespace Quariro.Agent.Core.Protocol;

/// <summary>
/// The answers a device gives to a command.
/// </summary>
public static class CommandOutcomes
{
    public const string Accepted = "accepted";
    /// <summary>
    /// Rejected is a protocol refusal; an OS refusal of a shutdown is an execution answer instead.
    /// </summary>
    public const string Rejected = "rejected";
    public const string Expired = "expired";
    public const string Duplicate = "duplicate";
    public const string Cancelled = "cancelled";
}
