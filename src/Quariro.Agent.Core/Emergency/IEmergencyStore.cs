using Quariro.Agent.Core.Infrastructure;

namespace Quariro.Agent.Core.Emergency;

/// <summary>The emergency code record: the salted code hashes, the spent ones and the open window.</summary>
public interface IEmergencyStore
{
    (CacheStatus Status, EmergencyData? Data) Load();
    /// <summary>
    /// The bool result is the caller's only sign that the write happened.
    /// </summary>
    bool Save(EmergencyData data);
}
