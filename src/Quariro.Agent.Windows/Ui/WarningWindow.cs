/*
 * Shows a non-activating, always-on-top toast in the bottom-right corner of the work area,
 * counting down to a lock. It plays an exclamation sound on load. A one-second timer then
 * refreshes the label from the fixed lock time and plays the sound once more when a minute or less
 * remains.
 */
namespace Quariro.Agent.Windows.Ui;

using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

internal sealed class WarningWindow : Window
{
    private readonly TextBlock _label;
    private readonly string _locale;
    private readonly DateTime _lockAt;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _secondTone;

    public WarningWindow(string locale, TimeSpan untilLock)
    {
        _locale = locale;
        _lockAt = DateTime.UtcNow + untilLock;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Width = 580;
        Height = 132;
        FontFamily = Theme.Body;

        // Leaves a 16-unit gap from the work area's right and bottom edges, and the work area
        // already excludes the taskbar.
        Left = SystemParameters.WorkArea.Right - Width - 16;
        Top = SystemParameters.WorkArea.Bottom - Height - 16;
        _label = Visuals.Text(OverlayText.Warning(locale, untilLock), 22, Theme.Text, FontWeights.Bold);
        _label.MaxWidth = 340;
        _label.Margin = new(6, 0, 6, 0);
        Content = Visuals.Toast(locale, _label, Theme.Gold, Theme.Gold, Theme.Glyph.Clock);
        _timer.Tick += (_, _) => Update();
        Loaded += (_, _) =>
        {
            SystemSounds.Exclamation.Play();
            _timer.Start();
        };
        Closed += (_, _) => _timer.Stop();
    }

    private void Update()
    {
        TimeSpan remaining = _lockAt - DateTime.UtcNow;
        _label.Text = OverlayText.Warning(_locale, remaining);
        // _secondTone keeps the second sound to a single play. If 60 s or less was given at
        // construction, it plays on the first tick, right after the load sound.
        if (!_secondTone && remaining <= TimeSpan.FromSeconds(60))
        {
            _secondTone = true;
            SystemSounds.Exclamation.Play();
        }
    }
}
