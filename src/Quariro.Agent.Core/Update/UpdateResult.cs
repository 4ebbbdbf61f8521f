namespace Quariro.Agent.Core.Update;

/// <summary>The outcome of one update pass and, when the manifest was refused, why.</summary>
public sealed record UpdateResult(UpdateOutcome Outcome, ManifestRejection Rejection = ManifestRejection.None);
