using System;
using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Core.Billing;

public static class Bill
{
	/// <summary>
	/// Total in minor units: extras, plus live device charges, plus quantity times unit price for
	/// each item.
	/// </summary>
	public static long Total(SessionView view, DateTimeOffset now)
	{
		long num = view.MoreItems?.TotalMinor ?? 0;
		foreach (var device in view.Devices)
		{
			num += LiveCharge.Device(device, now);
		}
		foreach (var item in view.Items)
		{
			num += item.Quantity * item.UnitPriceMinor;
		}
		return num;
	}

	public static TimeSpan Elapsed(SessionViewDevice self, DateTimeOffset now)
	{
		// A device still running is measured to now. A negative span is treated as zero.
		TimeSpan timeSpan = (self.EndedAt ?? now) - self.StartedAt;
		if (!(timeSpan < TimeSpan.Zero))
		{
			return timeSpan;
		}
		return TimeSpan.Zero;
	}

	public static TimeSpan? Remaining(SessionView view, DateTimeOffset now)
	{
		// Open sessions, or a missing LockAt, give null. A past lock time gives zero.
		DateTimeOffset? dateTimeOffset = ((view.Kind != "open") ? view.LockAt : null);
		if (!dateTimeOffset.HasValue)
		{
			return null;
		}
		TimeSpan timeSpan = dateTimeOffset.GetValueOrDefault() - now;
		return (timeSpan < TimeSpan.Zero) ? TimeSpan.Zero : timeSpan;
	}
}
