using System.Text.Json;

namespace Quariro.Agent.Core.Infrastructure;

/// <summary>One stop or resume, as it is reported to the server.</summary>
/// <remarks>
/// A record rather than loose fields so a pending entry can never hold a kind without the mode it was requested under. <see cref="Kind"/>
/// and <see cref="Mode"/> stay strings because they cross the JSON boundary, and an unknown kind or mode must be representable so the server still
/// sees it. The constants below are the producer's spelling; anything else is a newer client's.
/// </remarks>
public sealed record StopReport(
    DateTimeOffset At,
    string Kind,
    string Mode,
    // Nullable because not every report has a duration to give: a stop may be indefinite.
    int? Minutes)
{
    /// <summary>The session ended as a stop.</summary>
    public const string Stopped = "stopped";

    /// <summary>The session ended as a resume.</summary>
    public const string Resumed = "resumed";
}

/// <summary>Immutable snapshot of the stop session persisted to disk.</summary>
/// <remarks>
/// <para>
/// Persisted because a customer must not be able to undo a scheduled stop by rebooting.
/// </para>
/// <para>
/// <see cref="Minutes"/> is nullable rather than zero-defaulted because the distinction is load-bearing: null means an indefinite stop,
/// non-null means a timed countdown. <see cref="Pending"/> is the stop and resume reports the server has not yet acknowledged; it rides
/// in this same record because it must survive the same reboot the session does.
/// </para>
/// </remarks>
public sealed record StopData(
    long Version,
    string? BranchHash,
    string? DeviceHash,
    string? Mode,
    DateTimeOffset? StartWall,
    int? Minutes,
    IReadOnlyList<StopReport> Pending)
{
    /// <summary>
    /// Returned for Missing and Corrupt loads. Pending is an empty array rather than null, so
    /// callers can enumerate it without a check.
    /// </summary>
    public static StopData Empty { get; } = new(0, null, null, null, null, null, Array.Empty<StopReport>());
}

/// <summary>Seam between the policy core and the stop-session cache on disk.</summary>
public interface IStopStore
{
    /// <summary>
    /// A Corrupt load must not be read as no stop in force.
    /// </summary>
    (CacheStatus Status, StopData Data) Load();
    bool Save(StopData data);
}

/// <summary>In-memory fake for core domain tests.</summary>
public sealed class InMemoryStopStore : IStopStore
{
    public StopData Data { get; set; } = StopData.Empty;

    public CacheStatus Status { get; set; } = CacheStatus.Ok;

    /// <summary>
    /// A failed save leaves Data unchanged, like the file store, where a failed write keeps the
    /// previous file.
    /// </summary>
    public bool FailSaves { get; set; }

    /// <summary>
    /// Status and Data are set independently, so a test can pair Corrupt with non-empty data, a
    /// pairing FileStopStore never returns.
    /// </summary>
    public (CacheStatus, StopData) Load() => (Status, Data);

    public bool Save(StopData data)
    {
        if (FailSaves)
        {
            return false;
        }
        Data = data;
        return true;
    }
}

/// <summary>File-backed store: <see cref="SealedFile"/> envelope + JSON payload.</summary>
public sealed class FileStopStore : IStopStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private readonly string _path;
    private readonly IFileSystem _fs;

    public FileStopStore(string path, IFileSystem? fileSystem = null)
    {
        _path = path;
        _fs = fileSystem ?? new RealFileSystem();
    }

    public (CacheStatus, StopData) Load()
    {
        var (status, payload) = SealedFile.Read(_fs, _path);
        // Missing and Corrupt pass through unchanged, always with Empty.
        if (status != CacheStatus.Ok)
        {
            return (status, StopData.Empty);
        }
        try
        {
            // SealedFile.Read returns a payload whenever its status is Ok. A payload of JSON null
            // deserializes to null and is reported as Ok with Empty, not Corrupt.
            var data = JsonSerializer.Deserialize<StopData>(payload!, Options);
            return (CacheStatus.Ok, data ?? StopData.Empty);
        }
        catch (JsonException)
        {
            // The envelope checked out but the payload does not fit StopData's shape; to the
            // caller that is still untrustworthy.
            return (CacheStatus.Corrupt, StopData.Empty);
        }
    }

    /// <summary>
    /// Serialized with the same Web options Load reads with, so property names round-trip.
    /// </summary>
    public bool Save(StopData data) =>
        SealedFile.TryWrite(_fs, _path, JsonSerializer.Serialize(data, Options));
}
