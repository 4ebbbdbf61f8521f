/*
 * Keeps update sequence numbers and revoked key ids in memory, loading them once from a sealed
 * JSON file at construction and rewriting the whole file after each change. Sequences only ever
 * move upward and revocations only grow. An unreadable file, a non-Ok read status or malformed
 * JSON starts everything at zero with no revocations.
 */
using System.Text.Json;
using Quariro.Agent.Core.Infrastructure;

namespace Quariro.Agent.Core.Update;

/// <summary>
/// Durable update state, sealed like every other agent file so the values gating downgrades
/// and key revocations cannot be edited casually. Losing the file only means re-learning
/// those values from the next manifest.
/// </summary>
public sealed class FileUpdateStateStore : IUpdateStateStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private readonly string _path;
    private readonly IFileSystem _fs;
    private Stored _data;

    public FileUpdateStateStore(string path, IFileSystem? fileSystem = null)
    {
        _path = path;
        _fs = fileSystem ?? new RealFileSystem();
        _data = Load();
    }

    public long LastAppliedSequence => _data.LastAppliedSequence;
    public long LastFailedSequence => _data.LastFailedSequence;

    /// <summary>
    /// Builds a new ordinal set on each call, so callers cannot change the stored list.
    /// </summary>
    public IReadOnlySet<string> RevokedKeyIds =>
        _data.RevokedKeyIds.ToHashSet(StringComparer.Ordinal);

    public void RecordApplied(long sequence)
    {
        // Math.Max keeps the higher value: stored 7 with RecordApplied(5) stays 7, but the file is
        // still saved.
        _data = _data with { LastAppliedSequence = Math.Max(_data.LastAppliedSequence, sequence) };
        Save();
    }

    public void RecordFailed(long sequence)
    {
        _data = _data with { LastFailedSequence = Math.Max(_data.LastFailedSequence, sequence) };
        Save();
    }

    public void AddRevoked(IEnumerable<string> keyIds)
    {
        var merged = _data.RevokedKeyIds.Union(keyIds, StringComparer.Ordinal).ToList();
        // Union drops duplicates, so an unchanged count means no new id and the write is skipped.
        if (merged.Count == _data.RevokedKeyIds.Count) return;
        _data = _data with { RevokedKeyIds = merged };
        Save();
    }

    private Stored Load()
    {
        var (status, content) = SealedFile.Read(_fs, _path);
        if (status != CacheStatus.Ok)
            return new Stored(0, 0, []);
        // JSON that is the literal null also falls back to the empty state.
        try { return JsonSerializer.Deserialize<Stored>(content!, Options) ?? new Stored(0, 0, []); }
        catch (JsonException) { return new Stored(0, 0, []); }
    }

    private void Save() =>
        SealedFile.TryWrite(_fs, _path, JsonSerializer.Serialize(_data, Options));

    private sealed record Stored(long LastAppliedSequence, long LastFailedSequence, List<string> RevokedKeyIds);
}
