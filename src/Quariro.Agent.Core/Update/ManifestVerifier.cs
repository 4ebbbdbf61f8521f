using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Quariro.Agent.Core.Update;

/// <summary>
/// A whole manifest is accepted or refused as one. The
/// gates run in this order: key trust first (so an unknown signer learns nothing
/// about the payload), then wholeness, then the platform, then the payload address, and the
/// anti-freeze and lifetime gates last.
/// </summary>
public static partial class ManifestVerifier
{
    /// <summary>The one platform a v1 package can serve.</summary>
    public const string ExpectedPlatform = "windows";

    /// <summary>
    /// The ten top-level field names a v1 manifest carries.
    /// </summary>
    private static readonly string[] ExpectedKeys =
    [
        "sequence", "issuedAt", "validUntil", "version", "platform",
        "packageUrl", "packageSha256", "minAgentVersion", "revokedKeyIds", "mandatory",
    ];

    public static ManifestVerdict Verify(
        ReadOnlySpan<byte> rawManifest, IReadOnlyList<ManifestSignature> signatures,
        TrustedKeys trusted, UpdateContext context)
    {
        // The signature covers the SHA-512 of the exact fetched bytes, so the check runs before
        // parsing and any reformatting of the JSON breaks it.
        var signer = FindVerifyingKey(
            SHA512.HashData(rawManifest), signatures, trusted, context.LocallyRevokedKeyIds);
        if (signer is null) return Reject(ManifestRejection.NoTrustedSignature);

        var manifest = Parse(rawManifest);
        if (manifest is null) return Reject(ManifestRejection.Malformed);

        // A manifest that lists its own signer as revoked is refused, even though the signature
        // verified.
        if (manifest.RevokedKeyIds.Contains(signer)) return Reject(ManifestRejection.KeyRevoked);
        if (manifest.Platform != ExpectedPlatform) return Reject(ManifestRejection.WrongPlatform);

        if (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps)
            return Reject(ManifestRejection.InsecurePackageUrl);

        // Sequences must strictly increase: an equal sequence counts as a replay, not as a
        // re-send.
        if (manifest.Sequence <= context.LastAppliedSequence)
            return Reject(ManifestRejection.Replay);

        // An unparsable version is treated as a downgrade. An equal version passes, because only a
        // strictly lower one is refused.
        if (!Version.TryParse(manifest.Version, out var version)
            || version < context.CurrentVersion)
            return Reject(ManifestRejection.Downgrade);

        // Expiry is judged against the estimated server clock, not the local one. A manifest
        // expiring exactly now is already expired.
        if (manifest.ValidUntil <= context.ServerNowEstimate)
            return Reject(ManifestRejection.Expired);

        return new ManifestVerdict(ManifestRejection.None, manifest);
    }

    /// <summary>
    /// A signer is believed only while it is in the embedded set, not revoked there, and
    /// its signature actually verifies over the hashed bytes. Any one such signer suffices.
    /// </summary>
    private static string? FindVerifyingKey(
        byte[] digest, IReadOnlyList<ManifestSignature> signatures,
        TrustedKeys trusted, IReadOnlySet<string> revoked)
    {
        // Signatures are tried in the order given, and the first key that verifies wins. An empty
        // list yields null.
        foreach (var signature in signatures)
        {
            if (revoked.Contains(signature.KeyId)) continue;
            if (!trusted.PublicKeysByKeyId.TryGetValue(signature.KeyId, out var publicKeySpki)) continue;
            if (Verifies(digest, signature.Signature, publicKeySpki)) return signature.KeyId;
        }
        return null;
    }

    private static bool Verifies(byte[] digest, string signatureBase64, byte[] publicKeySpki)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
            return ecdsa.VerifyHash(
                digest, Convert.FromBase64String(signatureBase64), DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            // A malformed key, bad base64 or bad DER becomes a plain mismatch, so the loop can
            // move on to the next signature.
            return false;
        }
    }

    /// <summary>
    /// Strings without an offset are read as UTC, and the result is always normalised to offset
    /// zero.
    /// </summary>
    private static bool TryDate(JsonElement element, out DateTimeOffset value) =>
        DateTimeOffset.TryParse(
            element.GetString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);

    private static ManifestVerdict Reject(ManifestRejection reason) => new(reason, null);
}
