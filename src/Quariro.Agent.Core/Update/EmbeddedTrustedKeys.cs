namespace Quariro.Agent.Core.Update;

/// <summary>
/// The embedded set of trusted manifest verification keys. It ships empty, so no manifest
/// is accepted until keys are added to it.
/// </summary>
public static class EmbeddedTrustedKeys
{
    /// <summary>
    /// With no key ids here, every Verify call stops at NoTrustedSignature.
    /// </summary>
    public static TrustedKeys Default { get; } = new TrustedKeys(new Dictionary<string, byte[]>());
}
