/*
 * Turns raw update-manifest bytes into an UpdateManifest, or into null for any shape it does not
 * accept, including bytes that are not JSON at all, so a caller tests a single failure value.
 */
using System.Text.Json;

namespace Quariro.Agent.Core.Update;

public static partial class ManifestVerifier
{
    /// <summary>
    /// Null unless the bytes are one JSON object with exactly the ten expected keys, each of its
    /// kind; an unknown, missing or repeated key makes the whole manifest malformed.
    /// </summary>
    private static UpdateManifest? Parse(ReadOnlySpan<byte> rawManifest)
    {
        try
        {
            // JsonDocument.Parse has no span overload, so the bytes are copied to an array;
            // invalid JSON throws JsonException, caught below.
            using var document = JsonDocument.Parse(rawManifest.ToArray());
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var fields = root.EnumerateObject().ToList();
            // Counting each expected name catches duplicates: ten fields with one key twice must
            // lack another key, so All fails. Once this passes, every GetProperty below finds its
            // key.
            if (fields.Count != ExpectedKeys.Length
                || !ExpectedKeys.All(key => fields.Count(field => field.Name == key) == 1))
                return null;

            // The five string-valued keys, whose kinds are checked together below.
            string[] texts = ["version", "platform", "packageUrl", "packageSha256", "minAgentVersion"];
            var revoked = root.GetProperty("revokedKeyIds");
            var mandatory = root.GetProperty("mandatory");
            // TryGetInt64 throws on anything but a number, so the kind is checked first.
            if (root.GetProperty("sequence").ValueKind != JsonValueKind.Number
                || !root.GetProperty("sequence").TryGetInt64(out var sequence)
                || root.GetProperty("issuedAt").ValueKind != JsonValueKind.String
                || root.GetProperty("validUntil").ValueKind != JsonValueKind.String
                || !TryDate(root.GetProperty("issuedAt"), out var issuedAt)
                || !TryDate(root.GetProperty("validUntil"), out var validUntil)
                || texts.Any(key => root.GetProperty(key).ValueKind != JsonValueKind.String)
                || revoked.ValueKind != JsonValueKind.Array
                || revoked.EnumerateArray().Any(id => id.ValueKind != JsonValueKind.String)
                || mandatory.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return null;

            // Every kind was checked above, so each GetString here returns a string and the !
            // holds.
            return new UpdateManifest(
                sequence,
                issuedAt,
                validUntil,
                root.GetProperty("version").GetString()!,
                root.GetProperty("platform").GetString()!,
                root.GetProperty("packageUrl").GetString()!,
                root.GetProperty("packageSha256").GetString()!,
                root.GetProperty("minAgentVersion").GetString()!,
                revoked.EnumerateArray().Select(id => id.GetString()!).ToList(),
                mandatory.GetBoolean());
        }
        catch (JsonException)
        {
            // Only JSON errors become null; any other exception reaches the caller.
            return null;
        }
    }
}
