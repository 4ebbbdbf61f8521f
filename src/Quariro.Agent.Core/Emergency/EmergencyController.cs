using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Runtime;
using Quariro.Agent.Core.Time;

namespace Quariro.Agent.Core.Emergency;

/// <summary>
/// How a typed code turned out.
/// </summary>
public sealed record EmergencyAttempt(EmergencyResult Result, int LockoutSeconds = 0);

/// <summary>
/// How long the window stays open after a code is accepted.
/// </summary>
public sealed class EmergencyOptions
{
    public TimeSpan Window { get; init; } = TimeSpan.FromMinutes(60);
}

/// <summary>
/// Owns the emergency codes: the stored hashes, which of them are spent, the open window, and the lockout. State is
/// loaded from and saved to the store, and each use of a code is reported through the outbox.
/// </summary>
public sealed class EmergencyController : IOpenWindow
{
    /// <summary>
    /// How far the wall clock may have moved since the window started before it counts as having been put back. Five
    /// minutes is well outside ordinary drift and well inside "somebody rewound it to get the code again".
    /// </summary>
    public static readonly TimeSpan ClockBackTolerance = TimeSpan.FromMinutes(5);

    private readonly IEmergencyStore _store;
    private readonly IAgentClock _clock;
    private readonly IAgentOutbox _outbox;
    private readonly EmergencyOptions _options;
    private EmergencyData _data;
    private readonly EntryLockout _lockout;
    private AnchoredTimer? _window;
    private readonly object _gate = new();

    public EmergencyController(IEmergencyStore store, IAgentClock clock, IAgentOutbox outbox, EmergencyOptions? options = null, EntryLockout? lockout = null)
    {
        _store = store;
        _clock = clock;
        _outbox = outbox;
        _options = options ?? new EmergencyOptions();
        _lockout = lockout ?? new EntryLockout(new InMemoryLockoutStore(), clock);
        _data = store.Load().Data;
        // A window that was open when the state was saved is restored, bounded against the wall clock having
        // been moved.
        _window = _data.WindowStartWall is {} restored
            ? AnchoredTimer.RestoreBounded(clock, restored, _options.Window, ClockBackTolerance)
            : null;
    }

    public bool IsWindowActive { get { lock (_gate) return _window?.IsRunning(_clock) ?? false; } }

    /// <summary>How long the window stays open, zero when it is closed.</summary>
    public TimeSpan WindowRemaining { get { lock (_gate) return _window?.Remaining(_clock) ?? TimeSpan.Zero; } }

    public TimeSpan LockoutRemaining => _lockout.Remaining;

    bool IOpenWindow.IsActive => IsWindowActive;

    void IOpenWindow.End() => EndWindow();

    /// <summary>Replaces the stored hashes, starting at <paramref name="fromIndex"/>; spent and pending indexes below it are dropped.</summary>
    public void OnHashes(long fromIndex, IReadOnlyList<string> hashes)
    {
        lock (_gate)
        {
            // entries that are not a well-formed hash are blanked in place, so the ones after them
            // keep their index
            var valid = hashes.Select(h => EmergencyHash.Parse(h) is not null ? h : "").ToList();
            // Code n sits at Hashes[n - fromIndex]; spent and pending marks at or above fromIndex
            // survive, so an index already used stays spent if it is sent again.
            _data = _data with { FromIndex = fromIndex, Hashes = valid, ConsumedIndexes = _data.ConsumedIndexes.Where(i => i >= fromIndex).ToList(), PendingUsed = _data.PendingUsed.Where(i => i >= fromIndex).ToList() };
            Persist();
        }
    }

    /// <summary>Report any opens that are still pending. Safe to call on every connect.</summary>
    public void ReportPendingUsed()
    {
        long[] pending;
        // The list is copied under the lock and sent outside it; nothing is removed here, and only
        // OnHashes drops entries below fromIndex.
        lock (_gate) pending = _data.PendingUsed.ToArray();
        foreach (var n in pending) _outbox.SendEmergencyUsed(new EmergencyUsedMessage(n));
    }

    public EmergencyAttempt TryCode(string typed)
    {
        lock (_gate)
        {
            // The lockout is checked first, so while it runs even malformed input gets LockedOut.
            if (_lockout.IsLockedOut) return new EmergencyAttempt(EmergencyResult.LockedOut, _lockout.RemainingSeconds);
            var normalized = EmergencyHash.NormalizeTyped(typed);
            // A malformed entry and an empty code list return without RegisterMiss, so neither
            // counts towards the lockout.
            if (normalized is null) return new EmergencyAttempt(EmergencyResult.BadFormat);
            var candidates = Candidates();
            if (candidates.Count == 0) return new EmergencyAttempt(EmergencyResult.NotAvailable);
            // no early exit, so the time this takes does not depend on which entry it matched
            long? matched = null;
            // Every unspent code is hashed with scrypt, so one attempt costs as many derivations
            // as there are candidates; the lowest matching index wins.
            foreach (var (n, h) in candidates)
                if (h.Matches(normalized) && matched is null) matched = n;
            return matched is {} found ? Open(found) : Miss();
        }
    }

    /// <summary>End the window now.</summary>
    public void EndWindow()
    {
        lock (_gate)
        {
            if (_window is null && _data.WindowStartWall is null) return;
            _window = null;
            _data = _data with { WindowStartWall = null };
            Persist();
        }
    }

    /// <summary>
    /// Forgets all codes, the window and the lockout.
    /// </summary>
    public void Wipe()
    {
        // The lockout is wiped too, so a wipe also lifts a running lockout.
        lock (_gate) { _window = null; _lockout.Wipe(); _data = EmergencyData.Empty; Persist(); }
    }

    private List<(long n, EmergencyHash h)> Candidates()
    {
        var list = new List<(long, EmergencyHash)>();
        for (var i = 0; i < _data.Hashes.Count; i++)
        {
            // For example, FromIndex 100 and i 2 gives code 102.
            var n = _data.FromIndex + i;
            if (_data.ConsumedIndexes.Contains(n)) continue;
            // Entries are parsed again here because data from the store has not been through the
            // filter in OnHashes.
            if (EmergencyHash.Parse(_data.Hashes[i]) is {} h) list.Add((n, h));
        }
        return list;
    }

    private EmergencyAttempt Open(long index)
    {
        // A new window replaces any open one and runs its full length from now.
        var window = AnchoredTimer.Start(_clock, _options.Window);
        // The code is saved as spent before anything opens or is reported, so a restart cannot
        // accept it again, and a failed save opens nothing; PendingUsed keeps it so
        // ReportPendingUsed can send it again.
        var data = _data with { ConsumedIndexes = _data.ConsumedIndexes.Append(index).ToList(), PendingUsed = _data.PendingUsed.Append(index).ToList(), FailedAttempts = 0, LockoutStartWall = null, WindowStartWall = window.StartWall };
        if (!_store.Save(data)) return new EmergencyAttempt(EmergencyResult.NotAvailable);
        _window = window;
        _data = data;
        _lockout.RegisterSuccess();
        _outbox.SendEmergencyUsed(new EmergencyUsedMessage(index));
        _outbox.SendEvent(new AgentEventMessage("emergency-used"));
        return new EmergencyAttempt(EmergencyResult.Opened);
    }

    private EmergencyAttempt Miss()
    {
        var locked = _lockout.RegisterMiss();
        // A positive result from RegisterMiss means this miss started a lockout of that many
        // seconds.
        return locked > 0 ? new EmergencyAttempt(EmergencyResult.LockedOut, locked) : new EmergencyAttempt(EmergencyResult.Wrong);
    }

    private void Persist() => _store.Save(_data);
}

/// <summary>
/// An scrypt hash in the form <c>scrypt$N$r$p$salt$hash</c> (base64), which is self-describing. Comparison is constant
/// time.
/// </summary>
public sealed record EmergencyHash(int N, int R, int P, byte[] Salt, byte[] Hash)
{
    /// <summary>Number of digits in a code.</summary>
    public const int CodeDigits = 14;

    /// <summary>
    /// The largest cost parameters accepted when a stored hash is parsed.
    /// </summary>
    public const int MaxN = 1 << 17, MaxR = 16, MaxP = 4;

    /// <summary>
    /// Parses a stored hash. Returns null rather than throwing, so one bad entry cannot take the controller down.
    /// A value that parses but would make Scrypt throw or allocate too much (N not a power of two or above
    /// <see cref="MaxN"/>, r or p above their limits, salt or hash of an unexpected length) is treated as not stored at all.
    /// </summary>
    public static EmergencyHash? Parse(string text)
    {
        var parts = text?.Split('$');
        if (parts is not { Length: 6 } || parts[0] != "scrypt") return null;
        // NumberStyles.None rejects signs and spaces; n & (n - 1) is zero only for powers of two,
        // e.g. 16384 & 16383 = 0.
        if (!int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) || n < 2 || n > MaxN || (n & (n - 1)) != 0) return null;
        if (!int.TryParse(parts[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var r) || r < 1 || r > MaxR) return null;
        if (!int.TryParse(parts[3], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var p) || p < 1 || p > MaxP) return null;
        try
        {
            var salt = Convert.FromBase64String(parts[4]);
            var hash = Convert.FromBase64String(parts[5]);
            // Salt must be 8 to 64 bytes and hash 16 to 64; bad base64 is caught below and also
            // yields null.
            return salt.Length is >= 8 and <= 64 && hash.Length is >= 16 and <= 64
                ? new EmergencyHash(n, r, p, salt, hash)
                : null;
        }
        catch (FormatException) { return null; }
    }

    public static string Create(string digits, byte[] salt, int n, int r, int p, int length = 32)
    {
        var hash = Scrypt.Derive(System.Text.Encoding.ASCII.GetBytes(digits), salt, n, r, p, length);
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"scrypt${n}${r}${p}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}");
    }

    public bool Matches(string digits)
        => MatchesBytes(System.Text.Encoding.ASCII.GetBytes(digits));

    /// <summary>
    /// Checks the code as raw bytes, so a caller can keep it out of a string and clear its own buffer afterwards.
    /// </summary>
    public bool MatchesBytes(ReadOnlySpan<byte> secret)
        => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Scrypt.Derive(secret, Salt, N, R, P, Hash.Length), Hash);

    /// <summary>
    /// Skips spaces, non-breaking spaces and dashes, maps Arabic-Indic digits to ASCII, and returns the code only when
    /// exactly <see cref="CodeDigits"/> digits remain; anything else is null.
    /// </summary>
    public static string? NormalizeTyped(string typed)
    {
        if (string.IsNullOrEmpty(typed)) return null;
        var digits = new System.Text.StringBuilder(CodeDigits);
        foreach (var c in typed)
        {
            // For example, "1234-5678 9012 34" leaves 14 digits and is accepted.
            if (c == ' ' || c == '\u00A0' || c == '-') continue;
            int d = c >= '0' && c <= '9' ? c - '0'
                  : c >= 0x0660 && c <= 0x0669 ? c - 0x0660
                  : c >= 0x06F0 && c <= 0x06F9 ? c - 0x06F0   // Arabic-Indic and Extended Arabic-Indic digits
                  : -1;
            // Any other character, or a fifteenth digit, ends the scan with null at once.
            if (d < 0 || digits.Length >= CodeDigits) return null;
            digits.Append((char)('0' + d));
        }
        return digits.Length == CodeDigits ? digits.ToString() : null;
    }
}
