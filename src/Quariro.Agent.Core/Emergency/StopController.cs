/*
 * Runs an emergency stop: a correct password either stops the program fully or pauses it for one
 * of a fixed set of minute counts, and a later correct password resumes it. State sits in a
 * StopData record that is saved through IStopStore before it replaces the in-memory copy. Each
 * stop or resume adds a timestamped report that is sent through the outbox and stays pending until
 * OnAck removes it. Every public member takes _gate, and methods ending in Unsafe expect the
 * caller to hold it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Quariro.Agent.Core.Infrastructure;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Runtime;
using Quariro.Agent.Core.Time;

namespace Quariro.Agent.Core.Emergency;

public enum EmergencyResult
{
	Opened,
	Wrong,
	LockedOut,
	NotAvailable,
	BadFormat,
	/// <summary>The service could not be reached.</summary>
	Unavailable,
	/// <summary>An answer the overlay cannot read.</summary>
	Unreadable
}

public sealed record StopRequest(string Text, StopMode Mode, int? Minutes);

/// <summary>
/// LockoutSeconds is nonzero only for LockedOut results.
/// </summary>
public sealed record StopAttempt(StopOutcome Outcome, int LockoutSeconds = 0);

public sealed class StopController : IOpenWindow
{
	/// <summary>
	/// AddReport keeps only this many newest reports, so unacknowledged reports cannot grow the
	/// saved list past it.
	/// </summary>
	private const int MaxPendingReports = 20;

	/// <summary>
	/// Passed to AnchoredTimer.RestoreBounded when a saved pause is rebuilt at startup.
	/// </summary>
	public static readonly TimeSpan ClockBackTolerance = TimeSpan.FromMinutes(5.0);

	public static readonly IReadOnlyList<int> PauseMinutes = new[] { 30, 60, 120, 240 };

	private readonly IStopStore _store;

	private readonly IAgentClock _clock;

	private readonly IAgentOutbox _outbox;

	private readonly EntryLockout _lockout;

	private readonly object _gate = new object();

	private StopData _data;

	/// <summary>
	/// Null unless a pause was started or restored; ModeUnsafe treats a "pause" record without a
	/// running timer as no stop.
	/// </summary>
	private AnchoredTimer? _pause;

	public CacheStatus LoadStatus { get; }

	public StopMode Mode
	{
		get
		{
			lock (_gate)
			{
				return ModeUnsafe();
			}
		}
	}

	public StopStatus Status
	{
		get
		{
			lock (_gate)
			{
				StopMode stopMode = ModeUnsafe();
				if (stopMode == StopMode.None)
				{
					return StopStatus.None;
				}
				return new StopStatus(stopMode, _data.StartWall, _data.Minutes);
			}
		}
	}

	public bool IsFull => Mode == StopMode.Full;

	public bool HasPassword
	{
		get
		{
			lock (_gate)
			{
				return Candidates().Count > 0;
			}
		}
	}

	public TimeSpan PauseRemaining
	{
		get
		{
			lock (_gate)
			{
				return _pause?.Remaining(_clock) ?? TimeSpan.Zero;
			}
		}
	}

	bool IOpenWindow.IsActive => Mode == StopMode.Pause;

	public StopController(IStopStore store, IAgentClock clock, IAgentOutbox outbox, EntryLockout lockout)
	{
		_store = store;
		_clock = clock;
		_outbox = outbox;
		_lockout = lockout;
		var (loadStatus, data) = store.Load();
		LoadStatus = loadStatus;
		_data = data;
		// A saved pause that lacks its start or its length is cleared in memory only; nothing is
		// written back until the next save.
		if (data.Mode != "pause" || !data.StartWall.HasValue || !data.Minutes.HasValue)
		{
			if (data.Mode == "pause")
			{
				_data = _data with
				{
					Mode = null,
					StartWall = null,
					Minutes = null
				};
			}
		}
		else
		{
			_pause = AnchoredTimer.RestoreBounded(clock, data.StartWall.Value, TimeSpan.FromMinutes(data.Minutes.Value), ClockBackTolerance);
		}
	}

	/// <summary>
	/// Ends a running pause but leaves a full stop alone; a failed save still ends it in memory.
	/// </summary>
	void IOpenWindow.End()
	{
		lock (_gate)
		{
			if (ModeUnsafe() == StopMode.Pause)
			{
				EndUnsafe(mustSave: false);
			}
		}
	}

	public void Refresh()
	{
		lock (_gate)
		{
			// Catches a pause whose timer has run out: the record still says "pause" while
			// ModeUnsafe already reports None, so this clears it and sends the resumed report.
			if (_data.Mode == "pause" && _pause?.IsRunning(_clock) != true)
			{
				EndUnsafe(mustSave: false);
			}
		}
	}

	/// <summary>
	/// Ends either kind of stop without a password, returning false only when none is active; a
	/// failed save does not block it.
	/// </summary>
	public bool ResumeFromServer()
	{
		lock (_gate)
		{
			if (ModeUnsafe() == StopMode.None)
			{
				return false;
			}
			EndUnsafe(mustSave: false);
			return true;
		}
	}

	/// <summary>
	/// Checks run in order: lockout, valid choice and password format, an existing full stop,
	/// stored hashes, then the match, and only a wrong password counts toward lockout. During a
	/// pause it restarts with the new choice.
	/// </summary>
	public StopAttempt TryStop(string typed, StopMode mode, int? minutes)
	{
		lock (_gate)
		{
			if (_lockout.IsLockedOut)
			{
				return new StopAttempt(StopOutcome.LockedOut, _lockout.RemainingSeconds);
			}
			byte[] password;
			if (!IsValidChoice(mode, minutes) || (password = StopPasswordHash.Normalize(typed)) == null)
			{
				return new StopAttempt(StopOutcome.BadFormat);
			}
			if (ModeUnsafe() == StopMode.Full)
			{
				return new StopAttempt(StopOutcome.NotAvailable);
			}
			List<EmergencyHash> candidates = Candidates();
			if (candidates.Count == 0)
			{
				return new StopAttempt(StopOutcome.NotAvailable);
			}
			if (!AnyMatches(candidates, password))
			{
				return Miss();
			}
			DateTimeOffset now = Now();
			string modeName = ((mode == StopMode.Full) ? "full" : "pause");
			int? pauseMinutes = ((mode == StopMode.Pause) ? minutes : null);
			StopReport report = new StopReport(now, "stopped", modeName, pauseMinutes);
			StopData data = _data with
			{
				Mode = modeName,
				StartWall = now,
				Minutes = pauseMinutes,
				Pending = AddReport(report)
			};
			// Saving comes before _data or _pause change, so a failed save leaves the current
			// state as it was.
			if (!_store.Save(data))
			{
				return new StopAttempt(StopOutcome.NotAvailable);
			}
			_data = data;
			_pause = ((mode == StopMode.Pause) ? AnchoredTimer.Start(_clock, TimeSpan.FromMinutes(minutes.Value)) : null);
			_lockout.RegisterSuccess();
			Send(report);
			return new StopAttempt(StopOutcome.Opened);
		}
	}

	/// <summary>
	/// Unlike TryStop, this reports NotAvailable before checking lockout when nothing is stopped,
	/// and ends the stop only if the save succeeds.
	/// </summary>
	public StopAttempt TryResume(string typed)
	{
		lock (_gate)
		{
			if (ModeUnsafe() == StopMode.None)
			{
				return new StopAttempt(StopOutcome.NotAvailable);
			}
			if (_lockout.IsLockedOut)
			{
				return new StopAttempt(StopOutcome.LockedOut, _lockout.RemainingSeconds);
			}
			byte[] password = StopPasswordHash.Normalize(typed);
			if (password == null)
			{
				return new StopAttempt(StopOutcome.BadFormat);
			}
			List<EmergencyHash> candidates = Candidates();
			if (candidates.Count == 0)
			{
				return new StopAttempt(StopOutcome.NotAvailable);
			}
			if (!AnyMatches(candidates, password))
			{
				return Miss();
			}
			if (!EndUnsafe(mustSave: true))
			{
				return new StopAttempt(StopOutcome.NotAvailable);
			}
			_lockout.RegisterSuccess();
			return new StopAttempt(StopOutcome.Opened);
		}
	}

	/// <summary>
	/// Accepts only a strictly newer Version; both hash fields are checked before anything changes,
	/// so one unparseable hash rejects the whole message.
	/// </summary>
	public bool OnPassword(StopPasswordMessage message)
	{
		lock (_gate)
		{
			if (message.Version <= _data.Version)
			{
				return false;
			}
			if (!TryApply(message.BranchHash, _data.BranchHash, out var branchHash) || !TryApply(message.DeviceHash, _data.DeviceHash, out var deviceHash))
			{
				return false;
			}
			StopData data = _data with
			{
				Version = message.Version,
				BranchHash = branchHash,
				DeviceHash = deviceHash
			};
			if (!_store.Save(data))
			{
				return false;
			}
			_data = data;
			return true;
		}
	}

	/// <summary>
	/// Copies the pending list under the lock and sends it oldest first outside it; reports stay
	/// pending until OnAck.
	/// </summary>
	public void ReportPending()
	{
		StopReport[] pending;
		lock (_gate)
		{
			pending = _data.Pending.OrderBy(r => r.At).ToArray();
		}
		foreach (StopReport report in pending)
		{
			Send(report);
		}
	}

	public void OnAck(DateTimeOffset at)
	{
		lock (_gate)
		{
			// The acknowledged time is truncated like Now(), so it compares exactly, and every
			// pending report with that millisecond is removed.
			DateTimeOffset key = Truncate(at);
			List<StopReport> remaining = _data.Pending.Where(r => r.At != key).ToList();
			if (remaining.Count != _data.Pending.Count)
			{
				_data = _data with
				{
					Pending = remaining
				};
				Persist();
			}
		}
	}

	/// <summary>
	/// Drops the stop, both hashes, pending reports and lockout state, then saves the empty record.
	/// </summary>
	public void Wipe()
	{
		lock (_gate)
		{
			_pause = null;
			_data = StopData.Empty;
			_lockout.Wipe();
			Persist();
		}
	}

	private StopMode ModeUnsafe()
	{
		return _data.Mode switch
		{
			"full" => StopMode.Full, 
			"pause" when _pause?.IsRunning(_clock) == true => StopMode.Pause, 
			_ => StopMode.None, 
		};
	}

	/// <summary>
	/// A pause needs a value from PauseMinutes and a full stop must have no minutes; for example
	/// Pause with 45 fails and Pause with 60 passes.
	/// </summary>
	private static bool IsValidChoice(StopMode mode, int? minutes)
	{
		return ((mode == StopMode.Pause) ? (minutes.HasValue && PauseMinutes.Contains(minutes.Value)) : (mode == StopMode.Full && !minutes.HasValue));
	}

	/// <summary>
	/// Keeps whichever of the branch and device hashes parse, so zero to two; an empty list means
	/// no password is set.
	/// </summary>
	private List<EmergencyHash> Candidates()
	{
		List<EmergencyHash> candidates = new List<EmergencyHash>(2);
		foreach (string stored in new[] { _data.BranchHash, _data.DeviceHash })
		{
			EmergencyHash hash = EmergencyHash.Parse(stored);
			if (hash != null)
			{
				candidates.Add(hash);
			}
		}
		return candidates;
	}

	/// <summary>
	/// Tests every candidate rather than stopping at the first match; either hash may open the
	/// stop.
	/// </summary>
	private static bool AnyMatches(List<EmergencyHash> candidates, byte[] password)
	{
		bool matched = false;
		foreach (EmergencyHash candidate in candidates)
		{
			matched |= candidate.MatchesBytes(password);
		}
		return matched;
	}

	/// <summary>
	/// A positive value from RegisterMiss becomes LockedOut with that many seconds; otherwise the
	/// result is Wrong with zero.
	/// </summary>
	private StopAttempt Miss()
	{
		int lockoutSeconds = _lockout.RegisterMiss();
		return new StopAttempt((lockoutSeconds > 0) ? StopOutcome.LockedOut : StopOutcome.Wrong, (lockoutSeconds > 0) ? lockoutSeconds : 0);
	}

	/// <summary>
	/// A null incoming keeps the current hash, an empty string clears it, and any other value is
	/// taken only if EmergencyHash.Parse accepts it.
	/// </summary>
	private static bool TryApply(string? incoming, string? current, out string? result)
	{
		result = current;
		if (incoming == null)
		{
			return true;
		}
		if (incoming.Length == 0)
		{
			result = null;
			return true;
		}
		if (EmergencyHash.Parse(incoming) == null)
		{
			return false;
		}
		result = incoming;
		return true;
	}

	/// <summary>
	/// With mustSave false the stop ends in memory and the report is sent even if saving failed;
	/// with true a failed save returns false and changes nothing.
	/// </summary>
	private bool EndUnsafe(bool mustSave)
	{
		StopReport report = new StopReport(Now(), "resumed", null, null);
		StopData data = _data with
		{
			Mode = null,
			StartWall = null,
			Minutes = null,
			Pending = AddReport(report)
		};
		if (!_store.Save(data) && mustSave)
		{
			return false;
		}
		_data = data;
		_pause = null;
		Send(report);
		return true;
	}

	private List<StopReport> AddReport(StopReport report)
	{
		// Sorting before trimming drops the oldest; for example 20 pending plus one new keeps the
		// newest 20.
		List<StopReport> reports = _data.Pending.Append(report).OrderBy(r => r.At).ToList();
		if (reports.Count <= MaxPendingReports)
		{
			return reports;
		}
		return reports.GetRange(reports.Count - MaxPendingReports, MaxPendingReports);
	}

	private DateTimeOffset Now()
	{
		return Truncate(_clock.WallNow);
	}

	/// <summary>
	/// Removes ticks below a millisecond and returns UTC; 10,005 ticks past a second become 10,000,
	/// since a millisecond is 10,000 ticks.
	/// </summary>
	private static DateTimeOffset Truncate(DateTimeOffset value)
	{
		long belowMillisecond = value.UtcTicks % TimeSpan.TicksPerMillisecond;
		return new DateTimeOffset(value.UtcTicks - belowMillisecond, TimeSpan.Zero);
	}

	private void Send(StopReport report)
	{
		if (report.Kind == "stopped")
		{
			// A stopped report with no mode is sent as "full".
			_outbox.SendProgramStopped(new ProgramStoppedMessage(report.At, report.Mode ?? "full", report.Minutes));
		}
		else
		{
			_outbox.SendProgramResumed(new ProgramResumedMessage(report.At));
		}
	}

	private void Persist()
	{
		_store.Save(_data);
	}
}
