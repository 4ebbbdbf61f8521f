using Quariro.Agent.Core.Billing;
using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Windows.Ui;

/// <summary>One on-screen bill line.</summary>
/// <param name="Spent">Device time as of now; null for item lines.</param>
internal sealed record BillLine(string Name, int Quantity, TimeSpan? Spent, long AmountMinor, bool IsSelf);

/// <summary>The collapsed remainder row.</summary>
internal sealed record BillMore(int Count, long AmountMinor);

internal sealed record BillCard(IReadOnlyList<BillLine> Lines, BillMore? More, long TotalMinor);

/// <summary>
/// Lines-first bill math: devices then items, the first
/// <paramref name="maxLines"/> above the fold, the rest collapsed.
/// Total is live; the collapse decides only which lines are listed.
/// </summary>
internal static class BillLines
{
    public static BillCard Build(SessionView view, DateTimeOffset now, int maxLines)
    {
        var all = DeviceLines(view, now)
            .Concat(view.Items.Select(i => new BillLine(
                i.Name, i.Quantity, null, i.Quantity * i.UnitPriceMinor, false)))
            .ToList();
        // Math.Max keeps a negative maxLines from failing: nothing is listed and every line folds
        // into the remainder.
        var shown = all.Take(Math.Max(0, maxLines)).ToList();
        var hidden = all.Skip(shown.Count).ToList();
        // MoreItems counts lines that are not in view.Items. For example, 3 hidden lines plus
        // MoreItems.Count 2 gives a remainder of 5.
        var moreCount = hidden.Count + (view.MoreItems?.Count ?? 0);
        var moreAmount = hidden.Sum(l => l.AmountMinor) + (view.MoreItems?.TotalMinor ?? 0);
        // The row exists when either the count or the amount is positive. With nothing hidden and
        // no MoreItems it is null.
        var more = moreCount > 0 || moreAmount > 0 ? new BillMore(moreCount, moreAmount) : null;
        // The total comes from Bill.Total, not from the shown lines, so maxLines never changes it.
        return new BillCard(shown, more, Bill.Total(view, now));
    }

    // Self first.
    private static IEnumerable<BillLine> DeviceLines(SessionView view, DateTimeOffset now) =>
        view.Devices.OrderBy(d => d.Self ? 0 : 1)
            .Select(d => new BillLine(
                d.Name, 1, Bill.Elapsed(d, now), LiveCharge.Device(d, now), d.Self));
}
