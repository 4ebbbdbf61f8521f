namespace Quariro.Agent.Core.Planning;

/// <summary>
/// What to do now and when to flip next.
/// EmergencyCountdown (time to lockAt) and GraceRemaining (time to warnAt) are null when there is
/// no such deadline.
/// </summary>
public sealed record Plan(
    PlannedAction Action,
    bool IsEmergencyConfirmRequired,
    TimeSpan? EmergencyCountdown,
    TimeSpan? GraceRemaining);
