using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Quariro.Agent.Core.Infrastructure;

/// <summary>
/// Disk envelope that detects corruption.
/// </summary>
/// <remarks>
/// A hand-edited or damaged file must degrade to "unknown" rather than crash. Sealing the payload with a checksum turns that into a deterministic
/// <see cref="CacheStatus"/>, and pairing it with <see cref="IFileSystem"/> keeps the behaviour testable without touching the real disk.
/// </remarks>
public static class SealedFile
{
    /// <summary>
    /// Payload plus its checksum. Private: exposing it would let a caller construct an envelope with a mismatched checksum, and thereby manufacture a
    /// <see cref="CacheStatus.Corrupt"/> result that never reflects a genuine disk fault.
    /// </summary>
    private sealed record Envelope(string? Payload, string? Sha256);

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Writes through a temp file and an atomic rename.
    /// </summary>
    /// <remarks>
    /// Persistence is best-effort: an I/O or access failure is reported as <c>false</c> rather than thrown, and the temp file is removed if possible.
    /// </remarks>
    public static bool TryWrite(IFileSystem fs, string path, string payload)
    {
        // The whole envelope goes to a sibling file first, so a crash mid-write leaves the
        // previous file at path untouched; only the move replaces it.
        var temp = path + ".tmp";
        try
        {
            // The checksum is taken over the payload's UTF-8 bytes before serialization, so Read
            // must hash the string it gets back from the JSON, not the raw file.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new Envelope(payload, Hash(payload)), Options);
            fs.WriteAllBytes(temp, bytes);
            // overwrite: true lets every save after the first replace the existing file rather
            // than fail.
            fs.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort by design: the failure is reported through the return value, never re-thrown.
            TryDelete(fs, temp);
            return false;
        }
    }

    /// <summary>
    /// Recovers the payload plus its checksum verdict, deterministically and without throwing.
    /// </summary>
    /// <remarks>
    /// Both failure modes collapse to <see cref="CacheStatus.Corrupt"/>: a structurally broken envelope and a payload that no longer matches its checksum.
    /// The distinction the caller acts on is just "trustworthy vs not", and reporting two different statuses would invite it to disagree with itself.
    /// </remarks>
    public static (CacheStatus Status, string? Payload) Read(IFileSystem fs, string path)
    {
        try
        {
            // An absent file is reported as Missing, not Corrupt, so the first run is told apart
            // from a damaged file.
            if (!fs.Exists(path))
            {
                return (CacheStatus.Missing, null);
            }
            var envelope = JsonSerializer.Deserialize<Envelope>(fs.ReadAllBytes(path), Options);
            // A JSON null literal or a missing Payload lands here too. The comparison is
            // case-sensitive against uppercase hex, so a hand-written lowercase hash also reads as
            // Corrupt.
            if (envelope?.Payload is null || envelope.Sha256 != Hash(envelope.Payload))
            {
                return (CacheStatus.Corrupt, null);
            }
            return (CacheStatus.Ok, envelope.Payload);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Any failure to recover the envelope — malformed JSON, an unreadable stream, or a path the filesystem rejects — is the same question from the
            // caller's side: was there a trustworthy payload? Collapsing them into CacheStatus.Corrupt is the point of this type.
            return (CacheStatus.Corrupt, null);
        }
    }

    private static void TryDelete(IFileSystem fs, string path)
    {
        try
        {
            fs.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cleanup is best-effort; a leftover temp file is overwritten by the next write.
        }
    }

    private static string Hash(string payload)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        // Uppercase hex, 64 characters for the 32-byte digest.
        return Convert.ToHexString(digest);
    }
}
