/*
 * Init-only supervisor settings with defaults of five failures within a one-minute window and a
 * ten-second tamper-report interval.
 */
using System;

namespace Quariro.Agent.Core.Supervision;

public sealed class SupervisorOptions
{
    public int FailuresBeforeFallback { get; init; } = 5;
    public TimeSpan FailureWindow { get; init; } = TimeSpan.FromMinutes(1);
    public TimeSpan TamperReportEvery { get; init; } = TimeSpan.FromSeconds(10);
}
