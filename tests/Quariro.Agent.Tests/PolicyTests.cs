/*
 * Checks the account policy set against an in-memory registry, a fixed account list and a probe
 * with fixed answers: applying, the doctor's report, restoring, repairing tampered values,
 * refusing administrators and suspending the policies during a full stop. Each test starts from
 * Machine, which seeds one earlier value and returns a journal path inside a temporary folder that
 * Dispose removes. Apply and Restore run through separate FilePolicyJournal instances over the
 * same path, so the earlier values must come back through the file.
 */
using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Hardening;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Windows;

namespace Quariro.Agent.Tests;

/// <summary>The account policies and the doctor, over an in-memory registry at the OS edge.</summary>
public class PolicyTests : IDisposable
{
    /// <summary>
    /// The one account SID these tests use; every registry entry is keyed by it.
    /// </summary>
    private const string Sid = "S-1-5-21-1-1001";
    /// <summary>
    /// The per-user policies subkey where Machine seeds NoRun before any apply.
    /// </summary>
    private const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";

    /// <summary>
    /// Holds values in a dictionary keyed by (sid, subKey, name) and denied keys in a set, so tests
    /// can assert both what was written and what was locked; a value never written reads as null.
    /// </summary>
    private sealed class MemoryRegistry : IRegistryFacade
    {
        public readonly Dictionary<(string, string, string), int> Values = new();
        /// <summary>
        /// Keys passed to DenyWriteTo and not yet restored; the tests expect this to be empty after
        /// a restore and for an administrator.
        /// </summary>
        public readonly HashSet<(string, string)> Denied = new();
        public int? ReadDword(string sid, string subKey, string name) =>
            Values.TryGetValue((sid, subKey, name), out var v) ? v : null;
        public void WriteDword(string sid, string subKey, string name, int data) => Values[(sid, subKey, name)] = data;
        /// <summary>
        /// Removing a value that is not there does nothing, since Dictionary.Remove just returns
        /// false.
        /// </summary>
        public void DeleteValue(string sid, string subKey, string name) => Values.Remove((sid, subKey, name));
        public void DenyWriteTo(string sid, string subKey) => Denied.Add((sid, subKey));
        public void RestoreWriteAccess(string sid, string subKey) => Denied.Remove((sid, subKey));
    }

    /// <summary>
    /// Only the SIDs given at construction count as administrators; with none given, every account
    /// is a standard one.
    /// </summary>
    private sealed class Accounts(params string[] administrators) : IAccountInspector
    {
        public bool IsAdministrator(string sid) => administrators.Contains(sid);
    }

    /// <summary>
    /// Fixed answers, so only what the registry and the accounts feed into the doctor's report
    /// changes between tests.
    /// </summary>
    private sealed class Probe : ISystemProbe
    {
        public bool ServiceAclOk() => true;
        public bool OverlaySupervised() => true;
        public string Edition() => "Pro";
    }

    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own temp folder for its journal
    /// file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("quariro-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private (MemoryRegistry Registry, string Journal) Machine()
    {
        var registry = new MemoryRegistry();
        registry.WriteDword(Sid, Explorer, "NoRun", 0);
        return (registry, Path.Combine(_folder, "policy-journal.json"));
    }

    [Fact]
    public void Apply_shows_in_the_doctor_and_restore_gives_back_each_value_across_a_new_journal()
    {
        var (registry, journal) = Machine();
        var accounts = new Accounts();
        var doctor = new Doctor(registry, accounts, new Probe());

        new PolicyApplier(registry, accounts, new FilePolicyJournal(journal)).Apply(Sid);
        Assert.Equal(new DoctorReport(false, true, true, true, true, "Pro"), doctor.Examine(Sid));
        // Nothing is left beyond the catalog's own entries, the seeded NoRun included.
        Assert.Equal(PolicyCatalog.All.Count, registry.Values.Count);

        new PolicyApplier(registry, accounts, new FilePolicyJournal(journal)).Restore(Sid);
        // Restore gives back exactly the state before the apply: values that were absent are gone,
        // and NoRun is back to 0.
        Assert.Equal(new Dictionary<(string, string, string), int> { [(Sid, Explorer, "NoRun")] = 0 }, registry.Values);
        Assert.Empty(registry.Denied);
        // The same doctor now reports the policies as not applied, so it reads the registry again
        // on each Examine.
        Assert.False(doctor.Examine(Sid).PoliciesApplied);
    }

    [Fact]
    public void A_value_changed_behind_its_back_is_reapplied_and_the_keeper_reports_tamper()
    {
        var (registry, journal) = Machine();
        var applier = new PolicyApplier(registry, new Accounts(), new FilePolicyJournal(journal));
        applier.Apply(Sid);
        var keeper = new PolicyKeeper(applier, () => Sid);
        var clock = new ManualClock();
        var tampered = 0;

        keeper.Tick(clock, () => tampered++);
        // With nothing changed, the first tick reports no tamper.
        Assert.Equal(0, tampered);

        registry.DeleteValue(Sid, PolicyCatalog.TaskManager.SubKey, PolicyCatalog.TaskManager.Name);
        keeper.Tick(clock, () => tampered++);
        // A tick at the same clock time does not notice the deletion; once the clock moves on by a
        // minute, the keeper checks, reapplies and reports it.
        Assert.Equal(0, tampered);
        clock.Advance(TimeSpan.FromMinutes(1));
        keeper.Tick(clock, () => tampered++);

        Assert.Equal(1, tampered);
        Assert.Equal(1, registry.ReadDword(Sid, PolicyCatalog.TaskManager.SubKey, PolicyCatalog.TaskManager.Name));
        // Reapply returns an empty collection once every value already matches.
        Assert.Empty(applier.Reapply(Sid));
    }

    [Fact]
    public void An_administrator_is_refused_and_nothing_is_written_for_it()
    {
        Assert.Equal(AccountVerdict.Ok, AccountCheck.Evaluate(isAdministrator: false, allowAdmin: false));
        Assert.Equal(AccountVerdict.Weak, AccountCheck.Evaluate(isAdministrator: true, allowAdmin: true));
        Assert.Equal(AccountVerdict.Refused, AccountCheck.Evaluate(isAdministrator: true, allowAdmin: false));

        var (registry, journal) = Machine();
        // Accounts(Sid) makes the test account an administrator.
        var applier = new PolicyApplier(registry, new Accounts(Sid), new FilePolicyJournal(journal));
        Assert.Throws<AdministratorRefusedException>(() => applier.Apply(Sid));
        Assert.Throws<AdministratorRefusedException>(() => applier.Reapply(Sid));
        // A keeper tick for an administrator must not report tamper, even though no catalog value
        // is present.
        new PolicyKeeper(applier, () => Sid).Tick(new ManualClock(), () => Assert.Fail("no tamper for an administrator"));
        // Only the seeded NoRun remains and nothing was denied, so the refusals came before any
        // write.
        Assert.Single(registry.Values);
        Assert.Empty(registry.Denied);
    }

    [Fact]
    public void A_full_stop_gives_the_policies_back_and_its_end_applies_them_again()
    {
        var (registry, journal) = Machine();
        var applier = new PolicyApplier(registry, new Accounts(), new FilePolicyJournal(journal));
        applier.Apply(Sid);
        var keeper = new PolicyKeeper(applier, () => Sid);
        // The rig's runtime gets this keeper, so a full stop and the resume that ends it reach the
        // policies.
        using var rig = new Rig(keeper: keeper);
        rig.Runtime.Start();
        rig.Runtime.OnState(Rig.State(1, "locked", rig.Clock.WallNow));
        // TryStop can only open once the runtime holds a stop password hash.
        rig.Runtime.OnStopPassword(ProtocolParser.ParseStopPassword($"{{\"version\":1,\"deviceHash\":\"{Rig.StopHash("owner-pass")}\"}}")!);

        rig.Stop.TryStop("owner-pass", StopMode.Full, null);
        rig.Runtime.Tick();
        // The tick that sees the full stop suspends the keeper and leaves only the seeded value.
        Assert.True(keeper.IsSuspended);
        Assert.Single(registry.Values);

        rig.Stop.TryResume("owner-pass");
        rig.Runtime.Tick();
        // The resume reapplied the policies, and the keeper does not count that as tamper.
        keeper.Tick(rig.Clock, () => Assert.Fail("a fresh apply is not tamper"));
        Assert.Equal(PolicyCatalog.All.Count, registry.Values.Count);
    }
}
