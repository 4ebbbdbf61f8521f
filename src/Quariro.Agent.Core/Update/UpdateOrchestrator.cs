using Quariro.Agent.Core.Planning;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Runtime;
using Quariro.Agent.Core.Supervision;

namespace Quariro.Agent.Core.Update;

/// <summary>
/// The update flow. Verification runs before any side effect;
/// nothing is installed unless the computer is locked or the update window is open.
/// A confirmed replacement is committed; a failed one rolls back to the previous version.
/// </summary>
public sealed class UpdateOrchestrator
{
    /// <summary>Health must be confirmed within this window or the agent rolls back.</summary>
    public static readonly TimeSpan HealthLimit = TimeSpan.FromMinutes(2);

    /// <summary>How long the overlay may take to show the lock again before the session lock ends.</summary>
    public static readonly TimeSpan OverlayLimit = TimeSpan.FromSeconds(30);

    private readonly IManifestSource _source;
    private readonly IPackageStore _packages;
    private readonly IAuthenticodeVerifier _authenticode;
    private readonly IInstaller _installer;
    private readonly IHealthProbe _health;
    private readonly IUpdateWindow _window;
    private readonly IUpdateStateStore _state;
    private readonly IRuntimeView _runtime;
    private readonly ISessionLocker _locker;
    private readonly IAgentOutbox _outbox;
    private readonly TrustedKeys _keys;
    private readonly Version _currentVersion;

    public UpdateOrchestrator(
        IManifestSource source, IPackageStore packages, IAuthenticodeVerifier authenticode,
        IInstaller installer, IHealthProbe health, IUpdateWindow window, IUpdateStateStore state,
        IRuntimeView runtime, ISessionLocker locker, IAgentOutbox outbox,
        TrustedKeys keys, Version currentVersion)
    {
        _source = source;
        _packages = packages;
        _authenticode = authenticode;
        _installer = installer;
        _health = health;
        _window = window;
        _state = state;
        _runtime = runtime;
        _locker = locker;
        _outbox = outbox;
        _keys = keys;
        _currentVersion = currentVersion;
    }

    /// <summary>The fixed runtime states in which any update — mandatory or not — may run.</summary>
    private bool MayRunNow() =>
        _runtime.CurrentAction == PlannedAction.Lock || _window.IsOpen;

    /// <summary>
    /// One pass of the update flow. The latest signed manifest is checked every time.
    /// </summary>
    public async Task<UpdateResult> TryUpdateAsync(CancellationToken cancellation)
    {
        // This is checked before fetching, so nothing is downloaded while the user holds the
        // computer.
        if (!MayRunNow()) return new UpdateResult(UpdateOutcome.NotNow);

        var raw = await _source.FetchAsync(cancellation);
        if (raw is null) return new UpdateResult(UpdateOutcome.NothingOffered);

        // Replay, downgrade and revocation floors come from durable state, so they survive
        // restarts.
        var verdict = ManifestVerifier.Verify(raw.Bytes, raw.Signatures, _keys, new UpdateContext(
            _state.LastAppliedSequence, _currentVersion, _state.RevokedKeyIds, _runtime.EstimatedServerNow()));
        if (!verdict.IsAccepted) return new UpdateResult(UpdateOutcome.ManifestRejected, verdict.Rejection);
        var manifest = verdict.Manifest!;

        // A verified publisher's revocations propagate locally at once.
        _state.AddRevoked(manifest.RevokedKeyIds);

        // A sequence already seen failing is never downloaded and installed again.
        if (manifest.Sequence <= _state.LastFailedSequence)
            return new UpdateResult(UpdateOutcome.NothingOffered);

        // Verify has already proven this an absolute https address, so this cannot throw.
        var package = await _packages.DownloadAsync(new Uri(manifest.PackageUrl), cancellation);
        if (package is null) return new UpdateResult(UpdateOutcome.PackageRejected);

        // Hex digests may differ only in letter case.
        if (!string.Equals(package.Sha256Hex, manifest.PackageSha256, StringComparison.OrdinalIgnoreCase)
            || !_authenticode.IsSignedByPinnedPublisher(package.Path))
        {
            _packages.Discard(package);
            return new UpdateResult(UpdateOutcome.PackageRejected);
        }

        // Nothing may change while the computer is in the user's hands.
        if (!MayRunNow())
        {
            _packages.Discard(package);
            return new UpdateResult(UpdateOutcome.NotNow);
        }
        // Both steps must succeed. When Lock fails, Confirm is never called; a lock that took but
        // is not confirmed is released.
        var locked = _locker.Lock();
        if (!locked || !_locker.Confirm())
        {
            if (locked) _locker.Release();
            _packages.Discard(package);
            return new UpdateResult(UpdateOutcome.LockFailed);
        }

        // Release and discard run even when applying throws or is cancelled.
        try
        {
            return await ApplyAsync(manifest, package, cancellation);
        }
        finally
        {
            // The overlay is given time to show the lock again before the session lock ends; a
            // cancelled or failed wait still ends it.
            try
            {
                await _health.WaitOverlayLockedAsync(OverlayLimit, cancellation);
            }
            finally
            {
                _locker.Release();
                _packages.Discard(package);
            }
        }
    }

    private async Task<UpdateResult> ApplyAsync(
        UpdateManifest manifest, StagedPackage package, CancellationToken cancellation)
    {
        try
        {
            // The previous version is kept before anything is stopped. If this fails, nothing has
            // changed yet, so there is no rollback.
            _installer.KeepCurrentVersion();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ReportFailureOnce(manifest.Sequence);
            return new UpdateResult(UpdateOutcome.Failed);
        }

        // Any exception, including cancellation, leaves this false and so leads to rollback.
        var healthy = false;
        try
        {
            _installer.StopOverlay();
            _installer.Install(package.Path);
            _installer.StartOverlay();
            healthy = await _health.WaitHealthyAsync(HealthLimit, cancellation);
        }
        catch (Exception) { /* No health confirmation — treated like any failed attempt. */ }

        if (healthy)
        {
            // After this, the same manifest is a replay on every later pass.
            _state.RecordApplied(manifest.Sequence);
            _installer.CommitNewVersion();
            return new UpdateResult(UpdateOutcome.Updated);
        }

        return RollBack(manifest.Sequence);
    }

    private UpdateResult RollBack(long sequence)
    {
        try
        {
            _installer.Rollback();
            // The overlay was stopped for the install, so it is restarted after the restore.
            _installer.StartOverlay();
        }
        catch (Exception)
        {
            // Rollback itself failed; the previous-version files remain, but were not restored.
            ReportFailureOnce(sequence);
            return new UpdateResult(UpdateOutcome.Failed);
        }

        ReportFailureOnce(sequence);
        return new UpdateResult(UpdateOutcome.RolledBack);
    }

    private void ReportFailureOnce(long sequence)
    {
        // At most one event and one write per sequence. Together with the LastFailedSequence gate,
        // a failed sequence is never retried.
        if (_state.LastFailedSequence >= sequence) return;
        _state.RecordFailed(sequence);
        _outbox.SendEvent(new AgentEventMessage("update-failed"));
    }
}
