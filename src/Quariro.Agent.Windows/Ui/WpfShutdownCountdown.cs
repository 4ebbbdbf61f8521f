using System;
using Quariro.Agent.Core.Runtime;

namespace Quariro.Agent.Windows.Ui;

/// <summary>The agent's interface to the PC-shutdown countdown window.</summary>
public sealed class WpfShutdownCountdown : IShutdownCountdown
{
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly Func<string> _locale;
    private CountdownWindow? _window;

    public WpfShutdownCountdown(System.Windows.Threading.Dispatcher dispatcher, Func<string> locale)
    {
        _dispatcher = dispatcher;
        _locale = locale;
    }

    /// <summary>
    /// The locale is read through the function at every Show, so each countdown uses the locale
    /// current at that moment.
    /// </summary>
    public void Show(TimeSpan duration) => _dispatcher.Invoke(() =>
    {
        // An earlier countdown still on screen is closed, not left counting behind the new one.
        _window?.Close();
        _window = new CountdownWindow(_locale(), duration);
        _window.Show();
    });

    public void Close() => _dispatcher.Invoke(() =>
    {
        _window?.Close();
        _window = null;
    });
}
