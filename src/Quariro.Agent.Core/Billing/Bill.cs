/*
 * Computes a session's running bill in minor units from extras, device time and items, and derives
 * device and lock countdown spans clamped at zero.
 */
using System;
using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Core.Billing;

public static class Bill
{
	/// <summary>
	/// Starts from the MoreItems total, or zero when absent, then adds each device's live charge at
	/// now and quantity times unit price for every item.
	/// </summary>
	public static long Total(SessionView view, DateTimeOffset now)
	{
		long total = view.MoreItems?.TotalMinor ?? 0;
		foreach (var device in view.Devices)
		{
			total += LiveCharge.Device(device, now);
		}
		foreach (var item in view.Items)
		{
			total += item.Quantity * item.UnitPriceMinor;
		}
		return total;
	}

	public static TimeSpan Elapsed(SessionViewDevice device, DateTimeOffset now)
	{
		TimeSpan elapsed = (device.EndedAt ?? now) - device.StartedAt;
		if (!(elapsed < TimeSpan.Zero))
		{
			return elapsed;
		}
		return TimeSpan.Zero;
	}

	public static TimeSpan? Remaining(SessionView view, DateTimeOffset now)
	{
		// A session of kind "open" has no countdown, so it returns null just as when LockAt is
		// unset.
		DateTimeOffset? lockAt = ((view.Kind != "open") ? view.LockAt : null);
		if (!lockAt.HasValue)
		{
			return null;
		}
		TimeSpan remaining = lockAt.Value - now;
		return (remaining < TimeSpan.Zero) ? TimeSpan.Zero : remaining;
	}
}
