/*
 * Keeps at most one PairingWindow for the session, reusing it across ShowCode calls and forgetting
 * it when it closes. ShowLinked switches that window to the linked state with the device name from
 * the last ShowCode call, then closes it three seconds later through a one-shot dispatcher timer.
 */
using System;
using Quariro.Agent.Core.Net;

namespace Quariro.Agent.Windows.Ui;

/// <summary>The pairing code, shown right there on the PC for a short while.</summary>
public sealed class WpfPairingScreen : IPairingScreen
{
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly string _locale;
    private PairingWindow? _window;
    private string _deviceName = "";

    public WpfPairingScreen(System.Windows.Threading.Dispatcher dispatcher, string locale)
    {
        _dispatcher = dispatcher;
        _locale = locale;
    }

    public void ShowCode(string code, string deviceName) => _dispatcher.Invoke(() =>
    {
        _deviceName = deviceName;
        if (_window is null)
        {
            _window = new PairingWindow(_locale);
            // Clearing the field when the window closes makes the next ShowCode create a new
            // window instead of reusing a closed one.
            _window.Closed += (_, _) => _window = null;
        }
        _window.ShowCode(code, deviceName);
        if (!_window.IsVisible)
            _window.Show();
    });

    public void ShowLinked() => _dispatcher.Invoke(() =>
    {
        _window?.ShowLinked(_deviceName);
        // The timer stops itself on its first tick, so it closes the window only once.
        var close = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        close.Tick += (_, _) =>
        {
            close.Stop();
            _window?.Close();
            _window = null;
        };
        close.Start();
    });
}
