namespace Quariro.Agent.Core.Update;

/// <summary>A downloaded package on disk and the SHA-256 of its contents in hex.</summary>
public sealed record StagedPackage(string Path, string Sha256Hex);
