/*
 * Renders the session clock in one of three forms stacked in a single grid. These are the full
 * strip with clock, cost, minimize and close buttons; a small badge repeating the clock value; and
 * a round logo handle. SetMode shows only the surface for the mode and resizes the window to fit
 * it, keeping the right edge a margin from the work area. The host feeds figures through Apply on
 * each tick and flips the chevron with SetCardOpen. Clicks call back into the host actions passed
 * to the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Quariro.Agent.Core.Billing;
using WpfCursors = System.Windows.Input.Cursors;

namespace Quariro.Agent.Windows.Ui;

internal sealed class SessionStripWindow : Window
{
    private const double StripWidth = 330;
    private const double StripHeight = SessionWindowKit.StripHeight;
    private const double BadgeWidth = 92;
    private const double BadgeHeight = 44;
    private const double HandleSize = 46;
    /// <summary>
    /// The window rests half transparent and rises to HoverOpacity under the mouse. While the level
    /// is Critical it rests fully opaque (see RestingOpacity).
    /// </summary>
    private const double RestOpacity = 0.5;
    private const double HoverOpacity = 0.9;

    private readonly string _locale;
    private readonly Action _toggleCard;
    private readonly Action _expand;
    private readonly TextBlock _label = SessionWindowKit.Caption("", 11, Theme.Muted);
    private readonly TextBlock _value = SessionWindowKit.Value("0:00", 23, Theme.Text);
    private readonly TextBlock _costLabel;
    private readonly TextBlock _cost = SessionWindowKit.Value("", 16, Theme.GoldBrush);
    private readonly TextBlock _offline;
    private readonly TextBlock _chevron = NeonKit.Icon(Theme.Glyph.ChevronDown, 9,
        Theme.SkyBrush);
    private readonly Border _strip;
    private readonly Border _badge;
    private readonly Border _handle;
    private readonly TextBlock _badgeValue = SessionWindowKit.Value("0:00", 19, Theme.Text);

    private bool _hovering;
    /// <summary>
    /// True while the last applied level was Critical.
    /// </summary>
    private bool _solid;

    public SessionStripWindow(string locale, StripMode mode, Action toggleCard,
        Action minimize, Action close, Action expand)
    {
        _locale = locale;
        _toggleCard = toggleCard;
        _expand = expand;
        _costLabel = SessionWindowKit.Caption(SessionText.Cost(locale), 11, Theme.Muted);
        _offline = SessionWindowKit.Caption(SessionText.Offline(locale), 10.5,
            SessionWindowKit.Accent(StripLevel.Critical));
        // Stays hidden until Apply reports the figures as offline.
        _offline.Visibility = Visibility.Collapsed;

        _strip = BuildStrip(minimize, close);
        _badge = BuildBadge();
        _handle = BuildHandle();

        Grid stage = new();
        stage.Children.Add(_strip);
        stage.Children.Add(_badge);
        stage.Children.Add(_handle);
        Content = stage;

        SessionWindowKit.Configure(this, locale, StripWidth, StripHeight);
        Opacity = RestOpacity;
        MouseEnter += (_, _) =>
        {
            _hovering = true;
            FadeTo(HoverOpacity);
        };
        MouseLeave += (_, _) =>
        {
            _hovering = false;
            FadeTo(RestingOpacity);
        };

        // Applies the starting mode so the size and the visible surface are right before the first
        // Apply.
        SetMode(mode);
    }

    public void SetMode(StripMode mode)
    {
        _strip.Visibility = mode == StripMode.Expanded ? Visibility.Visible : Visibility.Collapsed;
        _badge.Visibility = mode == StripMode.Minimized ? Visibility.Visible : Visibility.Collapsed;
        _handle.Visibility = mode == StripMode.Hidden ? Visibility.Visible : Visibility.Collapsed;

        var (width, height) = mode switch
        {
            StripMode.Minimized => (BadgeWidth, BadgeHeight),
            StripMode.Hidden => (HandleSize, HandleSize),
            _ => (StripWidth, StripHeight),
        };
        Width = width;
        Height = height;
        // Left is recomputed from the new width so the window stays right-aligned. With Margin m,
        // the strip sits at Right − 330 − m and the badge at Right − 92 − m, sharing the same
        // right edge.
        Left = SystemParameters.WorkArea.Right - Width - SessionWindowKit.Margin;
    }

    public void SetCardOpen(bool open)
    {
        _chevron.Text = open ? Theme.Glyph.ChevronUp : Theme.Glyph.ChevronDown;
    }

    private double RestingOpacity => _solid ? 1 : RestOpacity;

    private void FadeTo(double opacity)
    {
        // The animation has no From value, so it starts at the current opacity and a fade begun
        // mid-way continues smoothly. When it finishes, it holds the target value.
        BeginAnimation(OpacityProperty, new DoubleAnimation(opacity,
            TimeSpan.FromMilliseconds(140)));
    }

    public void Apply(StripFigures figures)
    {
        _label.Text = figures.Label;
        _value.Text = figures.Value;
        _cost.Text = figures.Cost;
        // The badge mirrors the strip's clock value, so minimizing keeps the same figure on
        // screen.
        _badgeValue.Text = figures.Value;

        bool solid = figures.Level == StripLevel.Critical;
        // Fades only when the level crosses into or out of Critical while the mouse is away.
        // During hover, MouseLeave later fades to the new resting value. Example: going Critical
        // during hover keeps 0.9, and leaving then fades to 1.
        if (solid != _solid)
        {
            _solid = solid;
            if (!_hovering) FadeTo(RestingOpacity);
        }

        Brush ink = SessionWindowKit.Accent(figures.Level);
        _value.Foreground = ink;
        _badgeValue.Foreground = ink;
        Brush edge = SessionWindowKit.Edge(figures.Level);
        _strip.BorderBrush = edge;
        _badge.BorderBrush = edge;

        _offline.Visibility = figures.Offline ? Visibility.Visible : Visibility.Collapsed;
    }

    private Border BuildStrip(Action minimize, Action close)
    {
        Grid grid = new()
        {
            FlowDirection = NeonKit.Flow(_locale),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Four columns, of which only column 1, the clock, takes the spare width. Place assigns
        // the logo, clock, spend and buttons to columns 0 to 3 in that order.
        for (int i = 0; i < 4; i++)
            grid.ColumnDefinitions.Add(new()
            {
                Width = i == 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto,
            });

        Image logo = Visuals.Logo(40);
        logo.Margin = new Thickness(0, 0, 8, 0);

        StackPanel clock = Stack(_label, _value);

        _chevron.Margin = new Thickness(5, 1, 0, 0);
        StackPanel label = new() { Orientation = Orientation.Horizontal };
        label.Children.Add(_costLabel);
        label.Children.Add(_chevron);
        StackPanel spend = Stack(label, _cost, _offline);
        spend.Margin = new Thickness(6, 0, 8, 0);

        Border minimizeButton = SessionWindowKit.RoundButton(Theme.Glyph.Minimize,
            SessionText.Minimize(_locale), minimize);
        Border closeButton = SessionWindowKit.RoundButton(Theme.Glyph.Close,
            SessionText.Close(_locale), close);
        StackPanel buttons = Stack(minimizeButton, closeButton);

        Place(grid, logo, clock, spend, buttons);

        Border panel = SessionWindowKit.Panel(20, Theme.NeonGradient(35), grid,
            new Thickness(10, 3, 9, 3));
        panel.Cursor = WpfCursors.Hand;
        panel.ToolTip = SessionText.ShowBill(_locale);
        // Clicking the strip opens or closes the bill card through the host. The chevron beside
        // the cost label, set by SetCardOpen, shows which state it is in.
        panel.MouseLeftButtonUp += (_, _) => _toggleCard();
        panel.MouseEnter += (_, _) => Lift(panel, true);
        panel.MouseLeave += (_, _) => Lift(panel, false);
        return panel;
    }

    private Border BuildBadge()
    {
        _badgeValue.HorizontalAlignment = HorizontalAlignment.Center;
        _badgeValue.VerticalAlignment = VerticalAlignment.Center;
        Border badge = SessionWindowKit.Panel(22, Theme.NeonGradient(35), _badgeValue,
            new Thickness(6, 0, 6, 0));
        badge.Cursor = WpfCursors.Hand;
        // The badge and the handle both restore the strip through the expand action.
        badge.MouseLeftButtonUp += (_, _) => _expand();
        return badge;
    }

    private Border BuildHandle()
    {
        Image logo = Visuals.Logo(30);
        logo.HorizontalAlignment = HorizontalAlignment.Center;
        logo.VerticalAlignment = VerticalAlignment.Center;
        Border handle = SessionWindowKit.Panel(23, Theme.NeonGradient(35), logo,
            new Thickness(0));
        handle.Cursor = WpfCursors.Hand;
        handle.ToolTip = SessionText.ShowMySession(_locale);
        handle.MouseLeftButtonUp += (_, _) => _expand();
        return handle;
    }

    /// <summary>
    /// Hover feedback for the full strip: the hover fill and a border thickened from 1.5 to 2.25,
    /// reverted on leave.
    /// </summary>
    private static void Lift(Border panel, bool on)
    {
        panel.Background = on ? Theme.PanelFillHover : Theme.PanelFill;
        panel.BorderThickness = new Thickness(on ? 2.25 : 1.5);
    }

    private static StackPanel Stack(params UIElement[] children)
    {
        StackPanel panel = new() { VerticalAlignment = VerticalAlignment.Center };
        foreach (UIElement child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// The column index equals the argument position, so the order of the arguments sets the
    /// layout.
    /// </summary>
    private static void Place(Grid grid, params UIElement[] cells)
    {
        for (int i = 0; i < cells.Length; i++)
        {
            Grid.SetColumn(cells[i], i);
            grid.Children.Add(cells[i]);
        }
    }
}
