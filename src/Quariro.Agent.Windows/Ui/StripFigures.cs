using Quariro.Agent.Core.Billing;
using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Windows.Ui;

/// <summary>How worrying the remaining time of the running mode presently looks.
/// Underlying values follow declaration order, 0 to 2, so reordering members changes any numeric
/// comparison or stored value.</summary>
public enum StripLevel
{
	Normal,
	Warning,
	Critical
}

/// <summary>The figures the top strip reads off one place on the session
/// computer: what the mode in use shows. The window and the lock screen read
/// the same thing from here.</summary>
internal sealed record StripFigures(string Label, string Value, string Cost, StripLevel Level, bool LastMinute, bool Offline)
{
	/// <summary>Warning from ten minutes left, critical from five.</summary>
	private static readonly TimeSpan WarningAt = TimeSpan.FromMinutes(10);

	private static readonly TimeSpan CriticalAt = TimeSpan.FromMinutes(5);

	/// <summary>The final minute, flagged on the figures as LastMinute.</summary>
	private static readonly TimeSpan LastMinuteAt = TimeSpan.FromSeconds(60);

	public static StripFigures From(SessionView view, DateTimeOffset now, string locale, bool offline)
	{
		var cost = Money.Format(Bill.Total(view, now), view.Currency);

		// A remaining time means the pass counts down; without one the strip counts the time
		// spent.
		if (Bill.Remaining(view, now) is { } left)
		{
			return new StripFigures(
				SessionText.TimeLeft(locale),
				Duration.Format(left),
				cost,
				LevelFor(left),
				left <= LastMinuteAt,
				offline);
		}

		return new StripFigures(
			SessionText.TimeSpent(locale),
			Duration.Format(Spent(view, now)),
			cost,
			StripLevel.Normal,
			false,
			offline);
	}

	/// <summary>Time spent so far: this computer's device entry, else the first
	/// device, else the whole length of the pass.</summary>
	public static TimeSpan Spent(SessionView view, DateTimeOffset now)
	{
		// The device flagged Self wins over list order.
		var device = view.Devices.FirstOrDefault(d => d.Self) ?? view.Devices.FirstOrDefault();
		if (device is not null)
		{
			return Bill.Elapsed(device, now);
		}

		var span = now - view.StartedAt;
		// A start time in the future clamps to zero instead of showing a negative time.
		return span < TimeSpan.Zero ? TimeSpan.Zero : span;
	}

	private static StripLevel LevelFor(TimeSpan left)
	{
		// Both limits are inclusive: exactly 5:00 left is Critical, 10:00 is Warning, and 7:00 is
		// Warning.
		if (left <= CriticalAt)
		{
			return StripLevel.Critical;
		}

		return left <= WarningAt ? StripLevel.Warning : StripLevel.Normal;
	}
}
