namespace Quariro.Agent.Core.Planning;

/// <summary>
/// What to do now and when to flip next.
/// LockIn/WarnIn are null when there is no such deadline.
/// </summary>
public sealed record Plan(
    PlannedAction Action,
    bool TimeUp,
    TimeSpan? LockIn,
    TimeSpan? WarnIn);
