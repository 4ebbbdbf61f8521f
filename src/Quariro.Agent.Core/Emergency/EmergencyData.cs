/*
 * Holds the emergency-mode record and two stores that hand it back from Load with a cache status
 * and take it in Save. The in-memory store returns whatever Data was last set, always with status
 * Ok. The file store round-trips the record as JSON through SealedFile and falls back to Empty
 * whenever reading or parsing does not succeed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Quariro.Agent.Core.Emergency
{
    public sealed record EmergencyData(
        long FromIndex,
        IReadOnlyList<string> Hashes,
        IReadOnlyList<long> ConsumedIndexes,
        IReadOnlyList<long> PendingUsed,
        int FailedAttempts,
        DateTimeOffset? LockoutStartWall,
        DateTimeOffset? WindowStartWall)
    {
        /// <summary>
        /// This is the starting value and also what every failed file load returns: index zero,
        /// empty lists, no failures and no timestamps.
        /// </summary>
        public static EmergencyData Empty { get; } = new(
            FromIndex: 0,
            Hashes: Array.Empty<string>(),
            ConsumedIndexes: Array.Empty<long>(),
            PendingUsed: Array.Empty<long>(),
            FailedAttempts: 0,
            LockoutStartWall: null,
            WindowStartWall: null);
    }

    /// Memory store. The real one is <see cref="FileEmergencyStore"/>.
    public sealed class InMemoryEmergencyStore : IEmergencyStore
    {
        public EmergencyData Data { get; set; } = EmergencyData.Empty;

        /// <summary>
        /// Always reports Ok, so any caller branches for missing or corrupt data are never reached
        /// through this store.
        /// </summary>
        public (Infrastructure.CacheStatus Status, EmergencyData Data) Load() => (Infrastructure.CacheStatus.Ok, Data);

        public bool Save(EmergencyData data)
        {
            Data = data;
            return true;
        }
    }

    /// "Emergency mode" cache, kept in the sealed file so it is never written in the clear.
    public sealed class FileEmergencyStore : IEmergencyStore
    {
        private readonly string _path;
        private readonly Infrastructure.IFileSystem _fs;
        /// <summary>
        /// Web defaults write camelCase names and match names case-insensitively on read. Save and
        /// Load share these options, so what is written can be read back.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

        public FileEmergencyStore(string path, Infrastructure.IFileSystem? fileSystem = null)
        {
            _path = path;
            _fs = fileSystem ?? new Infrastructure.RealFileSystem();
        }

        public (Infrastructure.CacheStatus Status, EmergencyData Data) Load()
        {
            var (status, json) = Infrastructure.SealedFile.Read(_fs, _path);
            // Any non-Ok status from SealedFile is passed on unchanged, paired with Empty.
            if (status != Infrastructure.CacheStatus.Ok) return (status, EmergencyData.Empty);
            try
            {
                // A JSON literal null deserializes to null and becomes Empty while still reporting
                // Ok.
                return (Infrastructure.CacheStatus.Ok, JsonSerializer.Deserialize<EmergencyData>(json!, Options) ?? EmergencyData.Empty);
            }
            catch (JsonException) { return (Infrastructure.CacheStatus.Corrupt, EmergencyData.Empty); }
        }

        /// <summary>
        /// Writes the whole record every time, and success is whatever SealedFile.TryWrite reports.
        /// </summary>
        public bool Save(EmergencyData data) =>
            Infrastructure.SealedFile.TryWrite(_fs, _path, JsonSerializer.Serialize(data, Options));
    }
}
