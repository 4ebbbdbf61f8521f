using System;
using System.Text.Json;
using Quariro.Agent.Core.Infrastructure;
using Quariro.Agent.Core.Time;

namespace Quariro.Agent.Core.Emergency
{
    /// <summary>
    /// Failed counts misses since the last lockout or success, and Lockouts counts lockouts since
    /// the last success and picks the next duration.
    /// </summary>
    public sealed record LockoutState(
        int Failed,
        int Lockouts,
        DateTimeOffset? StartWall,
        int DurationSeconds)
    {
        public static LockoutState Empty { get; } = new(0, 0, null, 0);
    }

    /// In-memory store. The real one is <see cref="FileLockoutStore"/>.
    public sealed class InMemoryLockoutStore : ILockoutStore
    {
        public LockoutState State { get; set; } = LockoutState.Empty;

        public (CacheStatus Status, LockoutState State) Load() => (CacheStatus.Ok, State);

        public bool Save(LockoutState state)
        {
            State = state;
            return true;
        }
    }

    /// Lockout state: it goes through the sealed file, so an external edit does NOT buy back
    /// the tries.
    public sealed class FileLockoutStore : ILockoutStore
    {
        private readonly string _path;
        private readonly IFileSystem _fs;
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

        public FileLockoutStore(string path, IFileSystem? fileSystem = null)
        {
            _path = path;
            _fs = fileSystem ?? new RealFileSystem();
        }

        public (CacheStatus Status, LockoutState State) Load()
        {
            var (status, json) = SealedFile.Read(_fs, _path);
            if (status != CacheStatus.Ok) return (status, LockoutState.Empty);
            try
            {
                return (CacheStatus.Ok, JsonSerializer.Deserialize<LockoutState>(json!, Options) ?? LockoutState.Empty);
            }
            catch (JsonException) { return (CacheStatus.Corrupt, LockoutState.Empty); }
        }

        public bool Save(LockoutState state) =>
            SealedFile.TryWrite(_fs, _path, JsonSerializer.Serialize(state, Options));
    }

    /// Three wrong entries in a row: lockout. 1st to 3rd = 5 minutes, 4th to 9th = 1 hour,
    /// from the 10th on = 24 hours — fresh tries for each one, but no way to skip it even by
    /// restarting the agent.
    /// The count and the start (wall-clock) live in the sealed store; the duration is measured
    /// with the clock-proof timer.
    public sealed class EntryLockout
    {
        public const int MaxWrongTries = 3;

        public static readonly TimeSpan First = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan Second = TimeSpan.FromHours(1);
        public static readonly TimeSpan Third = TimeSpan.FromHours(24);

        private readonly ILockoutStore _store;
        private readonly IAgentClock _clock;
        private readonly object _gate = new();
        private LockoutState _state;
        private AnchoredTimer? _timer;

        public EntryLockout(ILockoutStore store, IAgentClock clock)
        {
            _store = store;
            _clock = clock;
            var (status, state) = store.Load();
            _state = state;
            // With a corrupt file the loaded state is empty, so this starts lockout number 1 (5
            // minutes) and any earlier lockout count is lost.
            if (status == CacheStatus.Corrupt)
            {
                // Corrupted counter: better to lock up for a while than to let them go again.
                StartLockout(1);
                return;
            }
            // Only a stored lockout with a positive duration restores a timer, and a plain miss
            // count is kept in _state without one.
            if (state.StartWall is { } start && state.DurationSeconds > 0)
            {
                // A stored start later than the current wall clock is replaced by now before the
                // timer is rebuilt from it.
                var safeStart = start > clock.WallNow ? clock.WallNow : start;
                _timer = AnchoredTimer.Restore(
                    clock, safeStart, TimeSpan.FromSeconds(state.DurationSeconds));
            }
        }

        /// The duration is defined by the lockout number.
        public static TimeSpan DurationOf(int lockoutNumber)
        {
            // Numbers 1 to 3 give 5 minutes, 4 to 9 one hour, and 10 and up 24 hours. Zero or
            // negative also gives 5 minutes.
            if (lockoutNumber <= 3) return First;
            if (lockoutNumber <= 9) return Second;
            return Third;
        }

        public TimeSpan Remaining
        {
            get
            {
                // The lock is taken because RegisterMiss and RegisterSuccess replace _timer.
                lock (_gate) return _timer?.Remaining(_clock) ?? TimeSpan.Zero;
            }
        }

        public bool IsLockedOut => Remaining > TimeSpan.Zero;

        /// <summary>
        /// Rounded up so a partial second still shows, e.g. 299.2 s left reads 300 and 0.2 s reads
        /// 1.
        /// </summary>
        public int RemainingSeconds => (int)Math.Ceiling(Remaining.TotalSeconds);

        /// Registers a wrong entry. Returns the lockout duration in seconds when it has just
        /// started (0 if it has not reached the locking threshold yet).
        public int RegisterMiss()
        {
            lock (_gate)
            {
                var failed = _state.Failed + 1;
                // The third miss reaches the threshold, and the first two are only counted and
                // saved.
                if (failed < MaxWrongTries)
                {
                    _state = _state with { Failed = failed };
                    _store.Save(_state);
                    return 0;
                }
                // Lockouts carries over between rounds, e.g. the fourth lockout without a success
                // in between lasts one hour.
                return StartLockout(_state.Lockouts + 1);
            }
        }

        /// Successful entry: everything is reset — fresh tries.
        public void RegisterSuccess()
        {
            lock (_gate)
            {
                // Clearing Lockouts too means the next lockout starts again at 5 minutes.
                _timer = null;
                _state = LockoutState.Empty;
                _store.Save(_state);
            }
        }

        /// Clears everything like a success.
        public void Wipe() => RegisterSuccess();

        /// <summary>
        /// Callers hold _gate, except the constructor, which runs before the object is shared.
        /// </summary>
        private int StartLockout(int number)
        {
            var duration = DurationOf(number);
            _timer = AnchoredTimer.Start(_clock, duration);
            // Failed goes back to 0 so each lockout is followed by three fresh tries. StartWall
            // comes from the timer so a restored timer uses the same anchor.
            _state = new LockoutState(0, number, _timer.StartWall, (int)duration.TotalSeconds);
            _store.Save(_state);
            return (int)duration.TotalSeconds;
        }
    }
}
