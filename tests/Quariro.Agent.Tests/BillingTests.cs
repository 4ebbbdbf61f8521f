/*
 * Pins the money and time figures behind the session strip and the bill card on one fixed view: a
 * finished 20-minute device at 3000 per hour, a live hour at 2000 per hour, items of quantity 1 to
 * n at 250 each, and an optional folded remainder. Amounts are in minor units, and Money.Format
 * shows them with two decimals and the currency code.
 */
using Quariro.Agent.Core.Billing;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Windows.Ui;

namespace Quariro.Agent.Tests;

/// <summary>The figures on the strip and the bill card.</summary>
public class BillingTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// more defaults to null despite the !, leaving the bill without a folded remainder; item i has
    /// quantity i.
    /// </summary>
    private static SessionView View(string kind = "timed", DateTimeOffset? lockAt = null, int items = 2, SessionViewMore? more = null) => new(
        kind, Now.AddHours(-1), lockAt,
        [new SessionViewDevice("PS5", "console", Now.AddMinutes(-30), Now.AddMinutes(-10), 3000, false),
         new SessionViewDevice("PC-7", "pc", Now.AddHours(-1), null, 2000, true)],
        Enumerable.Range(1, items).Select(i => new SessionViewItem($"Item {i}", i, 250)).ToList(),
        more!, "EGP", Now);

    [Fact]
    public void The_bill_totals_live_charges_items_and_the_folded_rest_and_the_card_keeps_that_total()
    {
        var view = View(more: new SessionViewMore(4, 1200));
        // 20 minutes at 30.00 an hour, one hour at 20.00, items 1×2.50 + 2×2.50, and 12.00 more.
        Assert.Equal(1000 + 2000 + 750 + 1200, Bill.Total(view, Now));

        // With two lines, both devices fill the card and the two items fold into More along with
        // the given remainder: 2 + 4 items, 750 + 1200 minor units; folding leaves the total
        // unchanged.
        var card = BillLines.Build(view, Now, maxLines: 2);
        Assert.Equal(["PC-7", "PS5"], card.Lines.Select(l => l.Name));
        Assert.Equal(new BillMore(2 + 4, 750 + 1200), card.More);
        Assert.Equal(Bill.Total(view, Now), card.TotalMinor);
        // With room for ten lines nothing folds and More is null.
        Assert.Null(BillLines.Build(View(), Now, maxLines: 10).More);

        Assert.Equal("and 6 more", SessionText.AndMore("en", card.More!.Count));
        Assert.Equal("49.50 EGP", Money.Format(card.TotalMinor, "EGP"));
        Assert.Equal("-0.05 EGP", Money.Format(-5, "EGP"));
    }

    [Fact]
    public void A_live_charge_rounds_half_away_from_zero_to_the_minor_unit()
    {
        SessionViewDevice Device(TimeSpan played, long rate) => new("PC", "pc", Now - played, Now, rate, true);

        // One minute at 1000 per hour is 16.67, rounding to 17; 1.8 s is exactly 0.5 and rounds up
        // to 1; 1.7 s is 0.47 and gives 0; a start in the future gives 0 rather than a negative
        // charge.
        Assert.Equal(17, LiveCharge.Device(Device(TimeSpan.FromMinutes(1), 1000), Now));
        Assert.Equal(1, LiveCharge.Device(Device(TimeSpan.FromMilliseconds(1800), 1000), Now));
        Assert.Equal(0, LiveCharge.Device(Device(TimeSpan.FromMilliseconds(1700), 1000), Now));
        Assert.Equal(0, LiveCharge.Device(Device(TimeSpan.FromMinutes(-5), 1000), Now));
    }

    [Fact]
    public void The_strip_shows_time_left_with_its_levels_and_last_minute_or_else_time_spent()
    {
        StripFigures Left(TimeSpan left) => StripFigures.From(View(lockAt: Now + left), Now, "en", offline: false);

        // Ten minutes left already shows Warning and five minutes Critical; LastMinute turns on at
        // 60 s, and an overdue lock shows 0:00 rather than a negative time.
        Assert.Equal(("Time left", "15:00", StripLevel.Normal, false), Parts(Left(TimeSpan.FromMinutes(15))));
        Assert.Equal(("Time left", "10:00", StripLevel.Warning, false), Parts(Left(TimeSpan.FromMinutes(10))));
        Assert.Equal(("Time left", "5:00", StripLevel.Critical, false), Parts(Left(TimeSpan.FromMinutes(5))));
        Assert.Equal(("Time left", "1:00", StripLevel.Critical, true), Parts(Left(TimeSpan.FromSeconds(60))));
        Assert.Equal(("Time left", "0:00", StripLevel.Critical, true), Parts(Left(TimeSpan.FromMinutes(-3))));

        // An open session ignores lockAt and counts up from its start an hour ago; its cost of
        // 37.50 is 1000 + 2000 + 750 with no remainder.
        var open = StripFigures.From(View("open", lockAt: Now.AddMinutes(5)), Now, "en", offline: true);
        Assert.Equal(("Time spent", "1:00:00", StripLevel.Normal, false), Parts(open));
        Assert.True(open.Offline);
        Assert.Equal("37.50 EGP", open.Cost);
    }

    [Fact]
    public void A_session_view_from_the_server_reaches_the_strips_source_and_an_older_seq_is_ignored()
    {
        using var rig = new Rig();
        var seen = new List<string>();
        rig.Runtime.SessionViewChanged += view => seen.Add(view.Kind);
        SessionViewMessage Message(long seq, string kind) => ProtocolParser.ParseSession($$$"""
            {"seq":{{{seq}}},"serverNow":"{{{Now:O}}}","session":{"kind":"{{{kind}}}","startedAt":"{{{Now:O}}}",
             "serverNow":"{{{Now:O}}}","currency":"EGP","lockAt":null,"devices":[],"items":[]}}
            """)!;

        rig.Runtime.OnSession(Message(2, "timed"));
        // The lower seq arrives second and raises no event.
        rig.Runtime.OnSession(Message(1, "open"));

        Assert.Equal(["timed"], seen);
    }

    private static (string, string, StripLevel, bool) Parts(StripFigures f) => (f.Label, f.Value, f.Level, f.LastMinute);
}
