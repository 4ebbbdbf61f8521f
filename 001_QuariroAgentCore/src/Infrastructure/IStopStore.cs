namespace Quariro.Agent.Core.Infrastructure;

/// <summary>
/// The record of the stop in force, kept across restarts.
/// </summary>
public interface IStopStore
{
    (CacheStatus Status, StopData? Data) Load();
    /// <summary>
    /// A Corrupt load must not be read as no stop in force.
    /// </summary>
    bool Save(StopData data);
}
