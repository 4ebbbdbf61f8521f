namespace Quariro.Agent.Core.Update;

/// <summary>Why a manifest was refused, kept because each one is a different failure: an unsigned reply is
/// a network or server problem, a replayed one is an attack or a misconfigured relay, and the distinction is
/// what the agent logs rather than treating them as one opaque bad reply.</summary>
public enum ManifestRejection
{
    /// <summary>
    /// None means accepted; every other value names one distinct reason for refusal.
    /// </summary>
    None,
    NoTrustedSignature,
    KeyRevoked,
    Malformed,
    WrongPlatform,
    Replay,
    Downgrade,
    Expired,
    InsecurePackageUrl
}

/// <summary>What one pass over the update channel amounted to, for the caller that runs it on a timer and
/// the log that says what the device did.</summary>
public enum UpdateOutcome
{
    NotNow,              // not yet off cooldown, or blocked by a committed deadline
    NothingOffered,      // the manifest found nothing newer
    ManifestRejected,
    PackageRejected,
    LockFailed,          // the lock did not hold, so nothing was changed
    Updated,
    /// <summary>
    /// The new version was installed, failed, and the previous one was restored.
    /// </summary>
    RolledBack,
    Failed
}
