namespace Quariro.Agent.Core.Update;

/// <summary>The manifest bytes exactly as fetched, together with their detached signatures.</summary>
public sealed record RawManifest(byte[] Bytes, IReadOnlyList<ManifestSignature> Signatures);
