namespace Quariro.Agent.Core.Update;

/// <summary>
/// Структурированная проекция подписанного манифеста.
/// </summary>
public sealed record UpdateManifest(
    long Sequence,
    DateTimeOffset IssuedAt,
    DateTimeOffset ValidUntil,
    string Version,
    string Platform,
    string PackageUrl,
    string PackageSha256,
    string MinAgentVersion,
    IReadOnlyList<string> RevokedKeyIds,
    bool Mandatory);

/// <summary>Подпись манифеста с идентификатором ключа.</summary>
public sealed record ManifestSignature(string KeyId, string Signature);

/// <summary>
/// Результат верификации манифеста.
/// </summary>
public sealed record ManifestVerdict(
    ManifestRejection Rejection,
    UpdateManifest? Manifest)
{
    /// <summary>
    /// Acceptance is decided by Rejection alone: only None counts, and Manifest is not looked at
    /// here, so whoever constructs a verdict sets its Manifest and its acceptance independently.
    /// </summary>
    public bool IsAccepted => Rejection == ManifestRejection.None;
}

/// <summary>Публичные ключи по keyId.</summary>
public sealed record TrustedKeys(IReadOnlyDictionary<string, byte[]> PublicKeysByKeyId);

/// <summary>
/// Входные данные верификатора.
/// </summary>
public sealed record UpdateContext(
    long LastAppliedSequence,
    Version CurrentVersion,
    IReadOnlySet<string> LocallyRevokedKeyIds,
    DateTimeOffset ServerNowEstimate);
