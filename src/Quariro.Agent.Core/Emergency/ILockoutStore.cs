using Quariro.Agent.Core.Infrastructure;

namespace Quariro.Agent.Core.Emergency;

/// <summary>
/// The three-miss lockout record, kept in its own file.
/// </summary>
public interface ILockoutStore
{
    (CacheStatus Status, LockoutState State) Load();
    /// <summary>
    /// It is a separate file, so a lockout save does not touch the emergency record.
    /// </summary>
    bool Save(LockoutState state);
}
