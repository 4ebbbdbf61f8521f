/*
 * Builds a full-screen lock overlay for one monitor: a top bar with the lounge name, a centered
 * lock card that can swap places with an info card, and key hints along the bottom. Key and text
 * input reach an optional LockScreenEntry through the preview events. That entry exists only when
 * an emergency or stop gateway is given, and it drives the terminal strip and the info view
 * through the callbacks passed to it. The window refuses to close until CloseForReal is called. It
 * takes the foreground back after losing it, or when pairing ends, unless pairing is still active
 * or another overlay is active.
 */
namespace Quariro.Agent.Windows.Ui;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quariro.Agent.Core.Protocol;
using Forms = System.Windows.Forms;

internal sealed class OverlayWindow : Window
{
    /// <summary>
    /// Set only by CloseForReal. Until then, the Closing handler cancels every close attempt.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Null when neither gateway was supplied, so keys and text then pass through unhandled.
    /// </summary>
    private readonly LockScreenEntry? _entry;

    public OverlayWindow(Forms.Screen screen, DisplayInfo display, IEmergencyGateway? gateway = null, IStopGateway? stopGateway = null)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        Background = Theme.Backdrop;
        FontFamily = Theme.Body;
        WindowStartupLocation = WindowStartupLocation.Manual;

        // Screen bounds are in device pixels, but WPF positions windows in device-independent
        // units, so both are divided by the DPI scale. For example, X = 2560 at 150% scale gives
        // Left ≈ 1706.7.
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        Left = screen.Bounds.X / dpi.DpiScaleX;
        Top = screen.Bounds.Y / dpi.DpiScaleY;
        // This small size only places the window on the target screen. Loaded then maximizes it,
        // which fills that monitor.
        Width = 400;
        Height = 300;

        string locale = display.Locale;

        TextBlock emergencyLine;
        // The strip hands back its text line through the out parameter so the entry callbacks
        // below can write into it.
        Border strip = NeonKit.TerminalStrip(out emergencyLine);

        StackPanel lockCard = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = NeonKit.Flow(locale),
        };
        lockCard.Children.Add(NeonKit.GlowLogo(170));
        lockCard.Children.Add(NeonKit.NeonText(display.DeviceName, 150, true));
        lockCard.Children.Add(NeonKit.StatusPill(locale, Theme.Glyph.Lock, OverlayText.Locked(locale), Theme.Gold));
        lockCard.Children.Add(strip);

        Border infoCard = NeonKit.Card(AboutPanel.Build(locale, false), 1240, new(30, 28, 30, 26));
        // Starts hidden. The lock card and info card share one Grid cell, and showInfo switches
        // which of them is visible.
        infoCard.Visibility = Visibility.Collapsed;

        Grid layered = new();
        layered.Children.Add(lockCard);
        layered.Children.Add(infoCard);

        StackPanel f1Hint = NeonKit.KeyHint(locale, "F1", OverlayText.InfoHintLabel(locale));
        StackPanel escHint = NeonKit.KeyHint(locale, "Esc", OverlayText.AboutCloseLabel(locale));
        // The Esc hint shares a cell with the F1 hint and appears only while the info card is
        // shown.
        escHint.Visibility = Visibility.Collapsed;
        Grid hints = new();
        hints.Children.Add(f1Hint);
        hints.Children.Add(escHint);

        Grid root = new()
        {
            Margin = new(56, 36, 56, 30),
            FlowDirection = NeonKit.Flow(locale),
        };
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });

        Grid topBar = TopBar(locale, display.LoungeName);

        // DownOnly lets the cards shrink to fit smaller screens but never enlarges them past their
        // natural size.
        Viewbox centered = new() { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = layered };
        Grid.SetRow(topBar, 0);
        Grid.SetRow(centered, 1);
        Grid.SetRow(hints, 2);
        root.Children.Add(topBar);
        root.Children.Add(centered);
        root.Children.Add(hints);
        Content = root;

        if (gateway != null || stopGateway != null)
        {
            // All three text callbacks do the same thing: put the text on the strip, and hide the
            // strip when the text is null or empty.
            _entry = new(
                locale,
                show: text =>
                {
                    emergencyLine.Text = text;
                    strip.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
                },
                emergency: gateway is null ? null : new(gateway, locale, text =>
                {
                    emergencyLine.Text = text;
                    strip.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
                }),
                stop: stopGateway is null ? null : new(stopGateway, locale, text =>
                {
                    emergencyLine.Text = text;
                    strip.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
                }),
                showInfo: on =>
                {
                    lockCard.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
                    infoCard.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                    f1Hint.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
                    escHint.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                });
        }

        PreviewKeyDown += (_, e) =>
        {
            // While Alt is held, WPF reports Key.System and carries the real key in SystemKey, so
            // it is unwrapped before reaching the entry.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // The key is marked handled only when the entry reports that it consumed it.
            if (_entry?.OnKey(key, Keyboard.Modifiers) == true)
                e.Handled = true;
        };
        PreviewTextInput += (_, e) =>
        {
            if (_entry?.OnText(e.Text) == true)
                e.Handled = true;
        };
        Loaded += (_, _) => WindowState = WindowState.Maximized;
        // Checked once the activation has settled: focus that went to another overlay (one per
        // monitor) stays there, or the overlays would take it from each other without end.
        Deactivated += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (!Application.Current.Windows.OfType<OverlayWindow>().Any(w => w.IsActive)) Reassert();
        });
        // Cancels every close except the one started by CloseForReal.
        Closing += (_, e) => e.Cancel = !_closing;
        // The static event holds a reference to this window, so the handler is removed again on
        // Closed.
        PairingFocus.Ended += OnPairingEnded;
        Closed += (_, _) => PairingFocus.Ended -= OnPairingEnded;
    }

    // The Quariro Pro brand block closed on a chip showing this lounge's name: the terminal
    // identifying itself.
    private static Grid TopBar(string locale, string loungeName)
    {
        StackPanel brand = new()
        {
            Orientation = Orientation.Horizontal,
            FlowDirection = NeonKit.Flow(locale),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Visuals.Logo(52).Also(logo => logo.Margin = new(0, 0, 14, 0)),
                new TextBlock
                {
                    Text = "Quariro Pro",
                    FontFamily = Theme.Display,
                    FontSize = 32,
                    FontWeight = FontWeights.Bold,
                    Foreground = Theme.Text,
                    VerticalAlignment = VerticalAlignment.Center,
                    FlowDirection = FlowDirection.LeftToRight,
                },
            },
        };

        Border chip = NeonKit.Chip(locale, Theme.Glyph.Home, loungeName, Theme.Sky);
        chip.HorizontalAlignment = HorizontalAlignment.Right;
        chip.VerticalAlignment = VerticalAlignment.Center;

        Grid row = new() { FlowDirection = NeonKit.Flow(locale) };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        Grid.SetColumn(brand, 0);
        Grid.SetColumn(chip, 1);
        row.Children.Add(brand);
        row.Children.Add(chip);
        return row;
    }

    /// <summary>
    /// The only path that actually closes the overlay, because a plain Close is cancelled by the
    /// Closing handler.
    /// </summary>
    public void CloseForReal()
    {
        _closing = true;
        Close();
    }

    // Once the pairing card is gone, the overlay takes the foreground back.
    private void OnPairingEnded() => Dispatcher.BeginInvoke(Reassert);

    private void Reassert()
    {
        if (PairingFocus.Active)
            return;
        // Turning Topmost off and on again pushes the window back to the top of the topmost
        // windows before Activate takes focus.
        Topmost = false;
        Topmost = true;
        Activate();
    }
}
