using Quariro.Agent.Core.Emergency;

namespace Quariro.Agent.Core.Runtime;

/// <summary>What a stop does to the machine beyond the screen. Through this seam rather
/// than a concrete overlay, which keeps the agent testable without one.</summary>
public interface IStopEffects
{
    void StopStarted(StopMode mode);
    /// <summary>
    /// Takes the mode that ended, so the matching hold is cleared.
    /// </summary>
    void StopEnded(StopMode mode);
}
