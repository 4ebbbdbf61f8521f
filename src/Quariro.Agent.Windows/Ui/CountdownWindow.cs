/*
 * Shows a small borderless, always-on-top toast that counts down to a shutdown without taking
 * focus. The end time is fixed at construction, and a one-second timer started on Loaded rewrites
 * the label from the time that remains until the window closes.
 */
namespace Quariro.Agent.Windows.Ui;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

internal sealed class CountdownWindow : Window
{
    private readonly TextBlock _label;
    private readonly string _locale;
    private readonly DateTime _endsAt;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public CountdownWindow(string locale, TimeSpan duration)
    {
        _locale = locale;
        _endsAt = DateTime.UtcNow + duration;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Width = 600;
        Height = 140;
        FontFamily = Theme.Body;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _label = Visuals.Text(OverlayText.Shutdown(locale, (int)duration.TotalSeconds), 26, Theme.Text, FontWeights.Bold);
        _label.MaxWidth = 380;
        _label.Margin = new(6, 0, 6, 0);
        Content = Visuals.Toast(locale, _label, Theme.Danger, Theme.Gold, Theme.Glyph.Power);
        // The count is rounded up and floored at zero. For example, 2.3 s left shows 3, and a tick
        // that arrives after the end shows 0 rather than a negative number.
        _timer.Tick += (_, _) => _label.Text = OverlayText.Shutdown(
            _locale,
            Math.Max(0, (int)Math.Ceiling((_endsAt - DateTime.UtcNow).TotalSeconds)));
        Loaded += (_, _) => _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }
}
