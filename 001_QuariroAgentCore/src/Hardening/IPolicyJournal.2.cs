namespace Quariro.Agent.Core.Hardening;

/// <summary>
/// What each machine-policy value was before the agent changed it, keyed by user so two children sharing
/// the computer journal separately.
/// </summary>
public interface IPolicyJournal
{
    /// <summary>
    /// A true result with a null previous means the value was absent, which is distinct from no
    /// journal entry.
    /// </summary>
    bool TryGet(string sid, PolicyValue value, out int? previous);
    void Set(string sid, PolicyValue value, int? previous);
    void Clear(string sid);
}
