/*
 * Prices one device's elapsed time at its hourly rate, rounded to two decimals through decimal and
 * returned in minor units.
 */
using System;
using System.Globalization;
using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Core.Billing;

public static class LiveCharge
{
	private const double MillisPerHour = 3600000.0;

	public static long Device(SessionViewDevice row, DateTimeOffset now)
	{
		double elapsedMs = ((row.EndedAt ?? now) - row.StartedAt).TotalMilliseconds;
		if (elapsedMs <= 0.0)
		{
			return 0L;
		}
		// Example: 60 seconds at rate 1000 is 60000 / 3600000 * 10.0 = 0.1666…, which rounds to
		// 0.17 and returns 17.
		double charge = elapsedMs / MillisPerHour * (row.RatePerHourMinor / 100.0);
		return (long)(Math.Round(decimal.Parse(charge.ToString("G15", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero) * 100m);
	}
}
