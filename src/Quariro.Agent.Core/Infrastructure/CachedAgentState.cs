using System.Text.Json;
using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Core.Infrastructure;

/// <summary>Dernier état connu du serveur (mode + horloge + anti-rejeu).</summary>
public sealed record CachedAgentState(
    DesiredState? State,
    DateTimeOffset ServerNowAtArrival,
    DateTimeOffset WallAtArrival,
    DateTimeOffset HighWater,
    IReadOnlyList<string> SeenCommandIds);

/// <summary>Résultat distinguant les cas de lecture — l'« absent » ne doit jamais devenir « corrompu ».</summary>
public sealed record CacheLoadResult(CacheStatus Status, CachedAgentState? Value);

/// <summary>
/// Cache persistant de l'état de l'agent, au format JSON dans une enveloppe
/// scellée.
/// </summary>
public sealed class FileStateCache : IStateCache
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private readonly string _path;
    private readonly IFileSystem _fs;

    public FileStateCache(string path, IFileSystem? fileSystem = null)
    {
        _path = path;
        // A null file system falls back to the real disk.
        _fs = fileSystem ?? new RealFileSystem();
    }

    public CacheLoadResult Load()
    {
        // Every non-Ok status from SealedFile is passed through unchanged, with no value.
        var (status, json) = SealedFile.Read(_fs, _path);
        if (status != CacheStatus.Ok) return new CacheLoadResult(status, null);

        try
        {
            var stored = JsonSerializer.Deserialize<StoredState>(json, Options);
            // Un "null" de premier niveau est traité comme un cache corrompu.
            return stored is null ? new CacheLoadResult(CacheStatus.Corrupt, null)
                : new CacheLoadResult(CacheStatus.Ok, stored.ToDomain());
        }
        catch (JsonException)
        {
            // Malformed JSON maps to Corrupt instead of throwing.
            return new CacheLoadResult(CacheStatus.Corrupt, null);
        }
    }

    public bool Save(CachedAgentState value)
    {
        var json = JsonSerializer.Serialize(StoredState.From(value), Options);

        // The result only reports whether the sealed write succeeded, so callers must check it.
        return SealedFile.TryWrite(_fs, _path, json);
    }

    // Forme sur disque : le mode est stocké en texte ; un mode absent, inconnu
    // ou illisible donne un état désiré absent.
    private sealed record StoredState(
        string? Mode,
        DateTimeOffset? LockAt,
        DateTimeOffset? WarnAt,
        int? SpeedLimitKbps,
        DateTimeOffset ServerNowAtArrival,
        DateTimeOffset WallAtArrival,
        DateTimeOffset HighWater,
        List<string> SeenCommandIds)
    {
        /// <summary>
        /// A null State stores a null mode and null fields. The command id list is copied.
        /// </summary>
        public static StoredState From(CachedAgentState s) => new(
            s.State?.Mode.ToString(), s.State?.LockAt, s.State?.WarnAt, s.State?.SpeedLimitKbps,
            s.ServerNowAtArrival, s.WallAtArrival, s.HighWater, s.SeenCommandIds.ToList());

        public CachedAgentState ToDomain()
        {
            DesiredState? state = null;
            // Parsing is case-sensitive and matches the ToString form written by From. Unknown is
            // rejected like an unparseable mode, so a loaded state is never Unknown.
            if (Mode is not null && Enum.TryParse<DesiredMode>(Mode, out var mode) && mode != DesiredMode.Unknown)
                state = new DesiredState(mode, LockAt, WarnAt, SpeedLimitKbps);

            // A missing or null list becomes empty, so SeenCommandIds is never null.
            return new CachedAgentState(state, ServerNowAtArrival, WallAtArrival, HighWater, SeenCommandIds ?? []);
        }
    }
}
