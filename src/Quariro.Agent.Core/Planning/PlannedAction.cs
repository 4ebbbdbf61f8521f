using Quariro.Agent.Core.Platform;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Time;

namespace Quariro.Agent.Core.Planning;

/// <summary>
/// A physical action the agent can perform as the result of planning.
/// </summary>
public enum PlannedAction
{
    Lock,
    Unlock,
    Release
}
