namespace Quariro.Agent.Windows.Ui;

/// <summary>A clock reading of a length of time. The window copy and the lock
/// strip both read the meter through this, so they show the same digits.</summary>
internal static class Duration
{
	/// <summary>Hours appear only when there are some; minutes are always two
	/// digits, so the count does not shift width while it runs.</summary>
	public static string Format(TimeSpan span)
	{
		// Negative spans show as zero, and fractions are cut off, so 59.9 seconds reads 0:59.
		var seconds = span <= TimeSpan.Zero ? 0L : (long)span.TotalSeconds;
		var hours = seconds / 3600;
		var minutes = seconds % 3600 / 60;
		var rest = seconds % 60;

		// For example, 125 seconds reads 2:05 and 3725 seconds reads 1:02:05.
		return hours <= 0
			? FormattableString.Invariant($"{minutes}:{rest:00}")
			: FormattableString.Invariant($"{hours}:{minutes:00}:{rest:00}");
	}
}
