namespace Quariro.Agent.Core.Update;

/// <summary>Getting the payload and refusing it until it is proven. Everything the manifest says about a
/// file is discarded by this interface's callers; what comes back is what was read.</summary>
public interface IPackageStore
{
    /// <summary>
    /// The returned package describes what was read, not what the manifest claimed; prove it before
    /// installing.
    /// </summary>
    Task<StagedPackage> DownloadAsync(Uri url, CancellationToken cancellation);

    /// <summary>Removes a rejected or superseded staging directory. Absence is not an error.</summary>
    void Discard(StagedPackage package);
}
