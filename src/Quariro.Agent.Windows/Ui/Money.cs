namespace Quariro.Agent.Windows.Ui;

/// <summary>A money amount as the session computer shows it: two decimals,
/// the currency's letters, and a leading minus for a negative amount.</summary>
internal static class Money
{
	public static string Format(long minor, string currency)
	{
		var sign = minor < 0 ? "-" : string.Empty;
		// Digits are built from the magnitude so the sign is written once; -1234 reads -12.34.
		var amount = (ulong)(minor < 0 ? -(minor + 1) + 1 : minor);

		return FormattableString.Invariant($"{sign}{amount / 100}.{amount % 100:00} {currency}");
	}
}
