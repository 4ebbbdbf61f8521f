namespace Quariro.Agent.Core.Protocol;

// Ack.reason vocabulary from docs/agent-protocol.md.
public static class AckReasons
{
    public const string Applied = "applied";   // this plan changes what the machine does
    public const string Stale = "stale";       // superseded before it ran, or timed out
    /// <summary>
    /// Rejected differs from Failed: resending the same plan cannot turn it into Applied.
    /// </summary>
    public const string Rejected = "rejected"; // refused deliberately, for a reason that will not change
    public const string Failed = "failed";     // tried and could not happen, here and now
}
