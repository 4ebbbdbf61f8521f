namespace Quariro.Agent.Core.Update;

/// <summary>What is remembered between runs: the sequence already applied, the one already seen to fail,
/// and the signing keys that have been revoked.</summary>
public interface IUpdateStateStore
{
    long LastAppliedSequence { get; }
    long LastFailedSequence { get; }
    IReadOnlySet<string> RevokedKeyIds { get; }
    void RecordApplied(long sequence);
    void RecordFailed(long sequence);
    /// <summary>
    /// Revocations accumulate; nothing on this interface removes a key id.
    /// </summary>
    void AddRevoked(IEnumerable<string> keyIds);
}
