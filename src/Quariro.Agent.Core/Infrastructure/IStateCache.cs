namespace Quariro.Agent.Core.Infrastructure;

/// <summary>How a cache file read back. A hand-edited or corrupt file never downgrades the machine: the
/// caller holds its posture instead.</summary>
public enum CacheStatus { Missing, Corrupt, Ok }
public interface IStateCache
{
    /// <summary>
    /// On Corrupt the caller holds its posture; it must not treat the file as Missing.
    /// </summary>
    CacheLoadResult Load();
    bool Save(CachedAgentState value);
}
