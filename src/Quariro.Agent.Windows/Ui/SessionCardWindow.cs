/*
 * Shows the bill as a rounded card placed just under the strip. It has a header with the logo, a
 * title and an About button, then one row per bill line up to MaxLines, an optional row for the
 * lines left out, and a bold total. The host creates it with a locale and an About callback, then
 * calls Refresh on each timer tick, which rebuilds the whole body from a SessionView. Releasing
 * the left button on the card, or pressing Escape, closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Windows.Ui;

internal sealed class SessionCardWindow : Window
{
    /// <summary>
    /// Cap passed to BillLines.Build; any lines beyond it are folded into the single summary row
    /// that MoreRow builds.
    /// </summary>
    public const int MaxLines = 8;
    private const double CardWidth = 330;

    private readonly string _locale;
    private readonly StackPanel _body = new();
    private readonly Action _openAbout;

    public SessionCardWindow(string locale, Action openAbout)
    {
        _locale = locale;
        _openAbout = openAbout;
        SessionWindowKit.Configure(this, locale, CardWidth, 100);
        // SizeToContent.Height makes the height follow the rows, so the card grows and shrinks as
        // the bill changes.
        SizeToContent = SizeToContent.Height;
        // The card sits 6 below the expanded strip, which Configure places Margin below the top of
        // the work area.
        Top = SystemParameters.WorkArea.Top + SessionWindowKit.Margin + SessionWindowKit.StripHeight + 6;
        // Limits the card to the work area below its top, less the margin, with 160 as the floor.
        MaxHeight = Math.Max(160, SystemParameters.WorkArea.Bottom - Top - SessionWindowKit.Margin);

        Border card = NeonKit.Card(_body, CardWidth, new Thickness(14, 10, 14, 10));
        card.MinWidth = CardWidth;
        card.CornerRadius = new CornerRadius(18);
        card.Background = Theme.GlassStrong;
        // With MaxHeight set, the DownOnly Viewbox shrinks the whole card uniformly when its rows
        // need more height than is allowed. It never enlarges the card.
        Content = new Viewbox
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            Child = card,
        };
        MouseLeftButtonUp += (_, _) => Close();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Close();
        };
    }

    /// <summary>
    /// Clears and rebuilds every child on each call, so rows that have left the bill disappear. The
    /// order is header, divider, lines, optional summary row, divider, total.
    /// </summary>
    public void Refresh(SessionView view, DateTimeOffset now)
    {
        BillCard bill = BillLines.Build(view, now, MaxLines);
        _body.Children.Clear();
        _body.Children.Add(Header());
        _body.Children.Add(NeonKit.Divider());
        foreach (BillLine line in bill.Lines) _body.Children.Add(Row(line, view.Currency));
        if (bill.More is BillMore rest) _body.Children.Add(MoreRow(rest, view.Currency));
        _body.Children.Add(NeonKit.Divider());
        _body.Children.Add(TotalRow(bill.TotalMinor, view.Currency));
    }

    /// <summary>
    /// Three-column grid with the logo in the default column 0, the title in the stretching star
    /// column and About at the far end. The flow direction from NeonKit.Flow decides which side
    /// counts as the start.
    /// </summary>
    private UIElement Header()
    {
        TextBlock title = SessionWindowKit.Caption(SessionText.YourBill(_locale), 16, Theme.Text);
        title.FontWeight = FontWeights.Bold;
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Margin = new Thickness(8, 0, 8, 0);

        Border about = SessionWindowKit.RoundButton(Theme.Glyph.Info, SessionText.About(_locale), _openAbout);
        about.VerticalAlignment = VerticalAlignment.Center;

        Grid row = new() { FlowDirection = NeonKit.Flow(_locale) };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Image logo = Visuals.Logo(28);
        Grid.SetColumn(title, 1);
        Grid.SetColumn(about, 2);
        row.Children.Add(logo);
        row.Children.Add(title);
        row.Children.Add(about);
        return row;
    }

    /// <summary>
    /// A line with no Spent time is treated as a purchase, with a cart glyph and an "x quantity"
    /// suffix. A line with Spent shows a monitor glyph and its duration beneath the name. IsSelf
    /// colours the tile gold instead of sky.
    /// </summary>
    private UIElement Row(BillLine line, string currency)
    {
        TextBlock name = SessionWindowKit.Caption(line.Name, 14, Theme.Text);
        StackPanel text = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0),
            Children =
            {
                line.Spent is null ? NameWithQuantity(name, line.Quantity) : name,
            },
        };
        if (line.Spent is TimeSpan spent)
            text.Children.Add(Detail(spent, line.IsSelf));

        Border tile = NeonKit.IconTile(
            line.Spent is null ? Theme.Glyph.Cart : Theme.Glyph.Monitor,
            line.IsSelf ? Theme.Gold : Theme.Sky,
            26);
        return Line(tile, text, line.AmountMinor, currency, 14);
    }

    private UIElement MoreRow(BillMore more, string currency)
    {
        TextBlock name = SessionWindowKit.Caption(SessionText.AndMore(_locale, more.Count),
            13, Theme.Muted);
        name.VerticalAlignment = VerticalAlignment.Center;
        name.Margin = new Thickness(10, 0, 10, 0);
        // The empty 26-wide Border fills the icon column, so the summary text lines up with the
        // 26-sized tiles of the normal rows.
        return Line(new Border { Width = 26 }, name, more.AmountMinor, currency, 13);
    }

    private UIElement TotalRow(long total, string currency)
    {
        TextBlock label = SessionWindowKit.Caption(SessionText.Total(_locale), 15, Theme.Text);
        label.FontWeight = FontWeights.Bold;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(10, 0, 10, 0);
        // The total uses the same spacer, with a larger 18-point amount in the gold brush.
        return Line(new Border { Width = 26 }, label, total, currency, 18,
            Theme.GoldBrush);
    }

    private static UIElement NameWithQuantity(TextBlock name, int quantity)
    {
        TextBlock count = SessionWindowKit.Value($"x {quantity}", 12, Theme.Muted);
        count.Margin = new Thickness(8, 0, 8, 0);
        count.VerticalAlignment = VerticalAlignment.Center;
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        row.Children.Add(name);
        row.Children.Add(count);
        return row;
    }

    /// <summary>
    /// Shows the duration under the name, followed by the "Your PC" flag only on the line marked
    /// IsSelf.
    /// </summary>
    private UIElement Detail(TimeSpan spent, bool isSelf)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, FlowDirection = NeonKit.Flow(_locale) };
        row.Children.Add(SessionWindowKit.Value(Duration.Format(spent), 11.5, Theme.Muted));
        if (isSelf)
        {
            TextBlock flag = SessionWindowKit.Caption(SessionText.ThisPc(_locale), 11,
                Theme.GoldBrush);
            flag.Margin = new Thickness(10, 0, 0, 0);
            row.Children.Add(flag);
        }
        return row;
    }

    /// <summary>
    /// Shared layout for lines, the summary and the total: an auto icon column, a star text column
    /// that takes the spare width, and an auto amount column. The amount is formatted by
    /// Money.Format from minor units, and amountBrush falls back to Theme.Text.
    /// </summary>
    private Grid Line(UIElement icon, UIElement text, long amount, string currency,
        double amountSize,
        System.Windows.Media.Brush? amountBrush = null)
    {
        Grid row = new()
        {
            FlowDirection = NeonKit.Flow(_locale),
            Margin = new Thickness(0, 2, 0, 2),
        };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        TextBlock value = SessionWindowKit.Value(Money.Format(amount, currency), amountSize,
            amountBrush ?? Theme.Text);
        value.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);
        Grid.SetColumn(value, 2);
        row.Children.Add(icon);
        row.Children.Add(text);
        row.Children.Add(value);
        return row;
    }
}
