namespace Quariro.Agent.Core.Update;

/// <summary>Proof a payload did not merely claim itself to be the publisher's work: a valid Authenticode
/// signature by the one pinned certificate.</summary>
public interface IAuthenticodeVerifier
{
    /// <summary>
    /// Takes a path on disk, so the file checked is the file that gets installed. A valid signature
    /// by any certificate other than the pinned one still returns false.
    /// </summary>
    bool IsSignedByPinnedPublisher(string path);
}

/// <summary>The installed build's answer to "is everything still wired up" after an update.</summary>
public interface IHealthProbe
{
    /// <summary>True once the service is running again with the overlay answering on its IPC name,
    /// inside <paramref name="limit"/>.</summary>
    Task<bool> WaitHealthyAsync(TimeSpan limit, CancellationToken cancellation);

    /// <summary>True when the currently-installed overlay reports the lock held inside
    /// <paramref name="limit"/>.</summary>
    Task<bool> WaitOverlayLockedAsync(TimeSpan limit, CancellationToken cancellation);
}

/// <summary>Everything the updater does to the machine, behind one interface.</summary>
public interface IInstaller
{
    void KeepCurrentVersion();

    void StopOverlay();
    void Install(string packagePath);
    void StartOverlay();
    void Rollback();

    /// <summary>
    /// Commit only once health is proven; until then Rollback must still be able to restore the
    /// previous version.
    /// </summary>
    void CommitNewVersion();
}

/// <summary>Asks the published feed for its manifest bytes. Kept off the update flow so the orchestration
/// can be driven against canned bytes in a test.</summary>
public interface IManifestSource
{
    /// <summary>
    /// Returns the raw manifest only; signature, platform and sequence are judged by the caller.
    /// </summary>
    Task<RawManifest> FetchAsync(CancellationToken cancellation);
}
