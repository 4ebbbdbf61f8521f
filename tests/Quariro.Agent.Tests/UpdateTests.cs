/*
 * Tests the update pass and the manifest verifier. Manifests are built as JSON and signed with an
 * ECDSA P-256 key over their SHA-512 hash, and they are checked against a key set that trusts only
 * that key, under the id k1. One fake plays installer, health probe, publisher check, update
 * window and session locker at once. It logs calls into Steps, so tests can assert their exact
 * order. Orchestrators built on the same state file share the recorded sequence across passes. The
 * tests cover a real HTTP fetch, rollback on failed health, refusal while unlocked, session
 * release on failure and cancellation, a truncated HTTP body, and each verifier rejection.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Quariro.Agent.Core.Infrastructure;
using Quariro.Agent.Core.Planning;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Supervision;
using Quariro.Agent.Core.Update;

namespace Quariro.Agent.Tests;

/// <summary>The update pass, with its machine-side collaborators handed in as its caller would.</summary>
public class UpdateTests
{
    private static readonly DateTimeOffset Now = new ManualClock().WallNow;
    /// <summary>
    /// One key is generated per run, and Trusted holds its exported public half, so every signature
    /// made with it verifies.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly TrustedKeys Trusted = new(new Dictionary<string, byte[]> { ["k1"] = Key.ExportSubjectPublicKeyInfo() });

    /// <summary>
    /// The defaults pass the verifier under the verifier test's context: sequence 7 is above 5,
    /// version 2.0.0 is above 1.5.0, the URL is https, the platform is windows, and validUntil is a
    /// day ahead. Each parameter lets a test break one gate.
    /// </summary>
    private static byte[] Manifest(long sequence = 7, string version = "2.0.0", string platform = "windows",
        string url = "https://updates.example/agent-2.0.0.zip", int validDays = 1, string[]? revoked = null, object? extra = null)
    {
        var fields = new Dictionary<string, object>
        {
            ["sequence"] = sequence, ["issuedAt"] = Now.AddHours(-1), ["validUntil"] = Now.AddDays(validDays),
            ["version"] = version, ["platform"] = platform, ["packageUrl"] = url, ["packageSha256"] = "AB12",
            ["minAgentVersion"] = "1.0.0", ["revokedKeyIds"] = revoked ?? [], ["mandatory"] = false,
        };
        // The unknown extra key is added only on request, and the verifier test expects it to make
        // the manifest Malformed.
        if (extra is not null) fields["extra"] = extra;
        // The dictionary is serialized in insertion order without spaces, so the Replace calls in
        // the verifier test find "mandatory":false and "sequence":7 verbatim.
        return JsonSerializer.SerializeToUtf8Bytes(fields);
    }

    /// <summary>
    /// The signature covers the SHA-512 hash of these exact bytes, so it fails for any manifest
    /// that differs by even one field.
    /// </summary>
    private static ManifestSignature Sign(byte[] manifest, ECDsa? key = null, string keyId = "k1") =>
        new(keyId, Convert.ToBase64String((key ?? Key).SignHash(SHA512.HashData(manifest), DSASignatureFormat.Rfc3279DerSequence)));

    /// <summary>
    /// Every fetch returns the same raw manifest and bumps Fetches, which lets a test prove that a
    /// pass never fetched.
    /// </summary>
    private sealed class Source(RawManifest? raw) : IManifestSource
    {
        public int Fetches;
        public Task<RawManifest> FetchAsync(CancellationToken cancellation) { Fetches++; return Task.FromResult(raw!); }
    }

    private sealed class Packages : IPackageStore
    {
        public int Discarded;
        public Task<StagedPackage> DownloadAsync(Uri url, CancellationToken cancellation) =>
            Task.FromResult(new StagedPackage("/staging/" + url.Segments[^1], "ab12"));
        public void Discard(StagedPackage package) => Discarded++;
    }

    /// <summary>
    /// The healthy flag decides the health wait and confirms decides Confirm. The update window
    /// always reports closed, and the publisher check always passes.
    /// </summary>
    private sealed class Machine(bool healthy, bool confirms = true) : IInstaller, IHealthProbe, IAuthenticodeVerifier, IUpdateWindow, ISessionLocker
    {
        public readonly List<string> Steps = new();
        public bool IsOpen => false;
        public bool IsSignedByPinnedPublisher(string path) => true;
        public Task<bool> WaitHealthyAsync(TimeSpan limit, CancellationToken cancellation) => Task.FromResult(healthy);
        /// <summary>
        /// An already-cancelled token yields a cancelled task, which is where the cancelled-pass
        /// test gets its OperationCanceledException.
        /// </summary>
        public Task<bool> WaitOverlayLockedAsync(TimeSpan limit, CancellationToken cancellation) =>
            cancellation.IsCancellationRequested ? Task.FromCanceled<bool>(cancellation) : Task.FromResult(true);
        public void KeepCurrentVersion() => Steps.Add("keep");
        public void StopOverlay() => Steps.Add("stop");
        public void Install(string packagePath) => Steps.Add("install " + packagePath);
        public void StartOverlay() => Steps.Add("start");
        public void Rollback() => Steps.Add("rollback");
        public void CommitNewVersion() => Steps.Add("commit");
        public bool Lock() { Steps.Add("lock"); return true; }
        public bool Confirm() => confirms;
        public void Release() => Steps.Add("release");
        public void SignOut() { }
    }

    /// <summary>
    /// The same Machine fills five roles, each orchestrator gets fresh packages, and the current
    /// agent version is fixed at 1.5.0.
    /// </summary>
    private static UpdateOrchestrator Orchestrator(IManifestSource source, Machine machine, string state, Rig rig) =>
        new(source, new Packages(), machine, machine, machine, machine, new FileUpdateStateStore(state),
            rig.Runtime, machine, rig.Outbox, Trusted, new Version(1, 5, 0));

    /// <summary>
    /// Feeding a locked state makes the planned action Lock, which the update passes below need
    /// before they will proceed.
    /// </summary>
    private static Rig LockedRig()
    {
        var rig = new Rig();
        rig.Runtime.Start();
        rig.Runtime.OnState(Rig.State(1, "locked", rig.Clock.WallNow));
        return rig;
    }

    [Fact]
    public async Task A_signed_manifest_from_the_server_is_installed_and_its_sequence_recorded()
    {
        using var server = new StandIn();
        var manifest = Manifest();
        server.Order(new { accept = "token-update" });
        // The manifest travels base64-encoded, and its signatures travel as keyId and signature
        // pairs.
        server.Order(new { manifest = Convert.ToBase64String(manifest), signatures = new[] { Sign(manifest) }.Select(s => new { keyId = s.KeyId, signature = s.Signature }) });
        var credentials = new InMemoryCredentialStore();
        credentials.SetToken("token-update");
        var source = new HttpManifestSource(new HttpClient { BaseAddress = server.BaseUrl }, credentials, "1.5.0");
        using var rig = LockedRig();
        var machine = new Machine(healthy: true);
        var state = Path.Combine(rig.Folder, "update.json");

        var result = await Orchestrator(source, machine, state, rig).TryUpdateAsync(CancellationToken.None);

        Assert.Equal(new UpdateResult(UpdateOutcome.Updated), result);
        // Release comes last, after commit, so the session lock taken first is given back on
        // success.
        Assert.Equal(["lock", "keep", "stop", "install /staging/agent-2.0.0.zip", "start", "commit", "release"], machine.Steps);
        Assert.Equal(7, new FileUpdateStateStore(state).LastAppliedSequence);
        // A second pass over the same state file sees sequence 7 already recorded and rejects the
        // manifest as Replay.
        Assert.Equal(ManifestRejection.Replay,
            (await Orchestrator(source, machine, state, rig).TryUpdateAsync(CancellationToken.None)).Rejection);
    }

    [Fact]
    public async Task Failed_health_rolls_back_once_and_an_unlocked_pc_is_not_updated()
    {
        var manifest = Manifest();
        var source = new Source(new RawManifest(manifest, [Sign(manifest)]));
        using var rig = LockedRig();
        var machine = new Machine(healthy: false);
        var state = Path.Combine(rig.Folder, "update.json");

        Assert.Equal(UpdateOutcome.RolledBack, (await Orchestrator(source, machine, state, rig).TryUpdateAsync(CancellationToken.None)).Outcome);
        // After a rollback, the next pass reports NothingOffered and adds no machine steps, so the
        // failed manifest is not retried.
        Assert.Equal(UpdateOutcome.NothingOffered, (await Orchestrator(source, machine, state, rig).TryUpdateAsync(CancellationToken.None)).Outcome);
        // Rollback is followed by a second start, and release still closes the pass.
        Assert.Equal(["lock", "keep", "stop", "install /staging/agent-2.0.0.zip", "start", "rollback", "start", "release"], machine.Steps);
        Assert.Equal("update-failed", Assert.Single(rig.Recorded.Of<AgentEventMessage>()).Kind);

        // Version 2 of the state is unlocked, which flips the planned action to Unlock.
        rig.Runtime.OnState(Rig.State(2, "unlocked", rig.Clock.WallNow));
        Assert.Equal(PlannedAction.Unlock, rig.Runtime.CurrentAction);
        var fetches = source.Fetches;
        Assert.Equal(UpdateOutcome.NotNow, (await Orchestrator(source, machine, state, rig).TryUpdateAsync(CancellationToken.None)).Outcome);
        // NotNow is decided before any fetch: the fetch count is unchanged.
        Assert.Equal(fetches, source.Fetches);
    }

    [Fact]
    public async Task An_unconfirmed_lock_and_a_cancelled_pass_still_release_the_session()
    {
        var manifest = Manifest();
        var source = new Source(new RawManifest(manifest, [Sign(manifest)]));
        using var rig = LockedRig();
        var unconfirmed = new Machine(healthy: true, confirms: false);

        var state = Path.Combine(rig.Folder, "update.json");

        // Confirm returns false, so the pass stops at LockFailed, yet it still releases the
        // session.
        Assert.Equal(UpdateOutcome.LockFailed, (await Orchestrator(source, unconfirmed, state, rig).TryUpdateAsync(CancellationToken.None)).Outcome);
        Assert.Equal(["lock", "release"], unconfirmed.Steps);

        var cancelled = new Machine(healthy: true);
        // The token is cancelled from the start, and the pass throws, but only after recording
        // release as its last step.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Orchestrator(source, cancelled, state, rig).TryUpdateAsync(new CancellationToken(true)));
        Assert.Equal("release", cancelled.Steps.Last());
    }

    [Fact]
    public async Task A_manifest_body_cut_short_by_the_server_is_no_manifest()
    {
        // Port 0 takes a free ephemeral port, which is read back from LocalEndpoint to build the
        // base address.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var reader = new StreamReader(client.GetStream(), leaveOpen: true);
            // Reads request lines until the blank line that ends the headers.
            while (await reader.ReadLineAsync() is { Length: > 0 }) { }
            // Content-Length promises 100 bytes but only five follow before the connection is
            // disposed, so the body is cut short.
            await client.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nX-Manifest-Signatures: W10=\r\nContent-Length: 100\r\n\r\n{\"seq"u8.ToArray());
        });
        var credentials = new InMemoryCredentialStore();
        credentials.SetToken("token-update");
        var source = new HttpManifestSource(
            new HttpClient { BaseAddress = new($"http://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}/") }, credentials, "1.5.0");

        var fetched = source.FetchAsync(CancellationToken.None);
        await serve;

        // The short body makes the source return null instead of throwing.
        Assert.Null(await fetched);
    }

    [Fact]
    public void The_verifier_refuses_each_gate()
    {
        // Context: last applied sequence 5, agent version 1.5.0, no locally revoked keys, clock at
        // Now.
        var context = new UpdateContext(5, new Version(1, 5, 0), new HashSet<string>(), Now);
        // Signs the manifest itself unless a test supplies another signature.
        ManifestRejection Verify(byte[] manifest, ManifestSignature? signature = null, UpdateContext? with = null) =>
            ManifestVerifier.Verify(manifest, [signature ?? Sign(manifest)], Trusted, with ?? context).Rejection;

        Assert.Equal(ManifestRejection.None, Verify(Manifest()));
        // The signature comes from a freshly generated key that is not in Trusted.
        Assert.Equal(ManifestRejection.NoTrustedSignature, Verify(Manifest(), Sign(Manifest(), ECDsa.Create(ECCurve.NamedCurves.nistP256))));
        // The signature is valid, but it covers a manifest with sequence 8, not the bytes being
        // verified.
        Assert.Equal(ManifestRejection.NoTrustedSignature, Verify(Manifest(), Sign(Manifest(sequence: 8))));
        // A key revoked locally counts as no trusted signature, whereas a key revoked inside the
        // manifest yields KeyRevoked.
        Assert.Equal(ManifestRejection.NoTrustedSignature, Verify(Manifest(), with: context with { LocallyRevokedKeyIds = new HashSet<string> { "k1" } }));
        // The embedded default key set does not hold the test key.
        Assert.Equal(ManifestRejection.NoTrustedSignature,
            ManifestVerifier.Verify(Manifest(), [Sign(Manifest())], EmbeddedTrustedKeys.Default, context).Rejection);
        Assert.Equal(ManifestRejection.Malformed, Verify(Manifest(extra: 1)));
        // A string where a boolean is expected is Malformed, and so is a string sequence.
        Assert.Equal(ManifestRejection.Malformed, Verify(System.Text.Encoding.UTF8.GetBytes(
            System.Text.Encoding.UTF8.GetString(Manifest()).Replace("\"mandatory\":false", "\"mandatory\":\"no\""))));
        Assert.Equal(ManifestRejection.Malformed, Verify(System.Text.Encoding.UTF8.GetBytes(
            System.Text.Encoding.UTF8.GetString(Manifest()).Replace("\"sequence\":7", "\"sequence\":\"7\""))));
        // A top-level array instead of an object is Malformed.
        Assert.Equal(ManifestRejection.Malformed, Verify("[1]"u8.ToArray()));
        Assert.Equal(ManifestRejection.KeyRevoked, Verify(Manifest(revoked: ["k1"])));
        Assert.Equal(ManifestRejection.WrongPlatform, Verify(Manifest(platform: "linux")));
        Assert.Equal(ManifestRejection.InsecurePackageUrl, Verify(Manifest(url: "http://updates.example/agent.zip")));
        // A sequence equal to the last applied one, 5, is already a Replay.
        Assert.Equal(ManifestRejection.Replay, Verify(Manifest(sequence: 5)));
        Assert.Equal(ManifestRejection.Downgrade, Verify(Manifest(version: "1.4.9")));
        // An unparsable version is treated the same as a lower one.
        Assert.Equal(ManifestRejection.Downgrade, Verify(Manifest(version: "two")));
        // validDays 0 puts validUntil exactly at Now, which already counts as Expired.
        Assert.Equal(ManifestRejection.Expired, Verify(Manifest(validDays: 0)));
    }
}
