namespace Quariro.Agent.Core.Platform;

/// <summary>
/// The one valid speed-limit range, in kbit/s.
/// </summary>
public static class BandwidthRange
{
    public const int MinKbps = 64;
    public const int MaxKbps = 1_000_000;

    /// <summary>
    /// Both ends inclusive: 64 and 1_000_000 pass, 63 and 1_000_001 fail.
    /// </summary>
    public static bool IsValid(int kbps) => kbps >= MinKbps && kbps <= MaxKbps;

    /// <summary>
    /// Returns the requested limit when it lies within [MinKbps, MaxKbps];
    /// anything else (including null) yields null = "no limit".
    /// </summary>
    public static int? Effective(int? requested) =>
        requested is int kbps && IsValid(kbps) ? kbps : null;
}
