/*
 * Keeps one full-screen OverlayWindow per monitor while the overlay is visible, plus at most one
 * countdown warning window. Public calls run synchronously on the dispatcher through Invoke.
 * Display and power-resume events are queued with BeginInvoke and rebuild the windows only while
 * _visible is set. Rebuild closes the old windows before creating new ones, and it drops any open
 * warning. Dispose removes the handlers from the static SystemEvents, which would otherwise keep
 * the host referenced.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Windows.Ui;

/// <summary>
/// Owns every overlay window in the user session. Members marshal their work onto
/// the WPF dispatcher thread.
/// </summary>
public sealed class WpfOverlayHost : IOverlay, IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly List<OverlayWindow> _windows = new();
    private WarningWindow? _warning;
    private bool _visible;
    /// <summary>
    /// Empty display values with locale en apply until SetDisplay is called.
    /// </summary>
    private DisplayInfo _display = new("", "", "en");
    private IEmergencyGateway? _gateway;
    private IStopGateway? _stopGateway;

    public WpfOverlayHost(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        SystemEvents.PowerModeChanged += OnPowerChanged;
    }

    public string Locale => _display.Locale;

    public event Action<bool>? UnlockedChanged;
    public event Action<string>? LocaleChanged;

    public void SetDisplay(DisplayInfo display) => _dispatcher.Invoke(() =>
    {
        // LocaleChanged is raised on every call, but the windows are rebuilt only when the value
        // compares unequal and the overlay is showing.
        var changed = display != _display;
        _display = display;
        LocaleChanged?.Invoke(display.Locale);
        if (_visible && changed)
            Rebuild();
    });

    /// <summary>
    /// The gateway is read only when Rebuild creates windows, so a change reaches the screen with
    /// the next rebuild.
    /// </summary>
    public void SetEmergencyGateway(IEmergencyGateway? gateway) => _gateway = gateway;

    public void SetStopGateway(IStopGateway? gateway) => _stopGateway = gateway;

    public void Show() => _dispatcher.Invoke(() =>
    {
        _visible = true;
        UnlockedChanged?.Invoke(false);
        Rebuild();
    });

    public void Hide() => _dispatcher.Invoke(() =>
    {
        _visible = false;
        CloseWindows();
        CloseWarning();
        UnlockedChanged?.Invoke(true);
    });

    public void Warn(TimeSpan untilLock) => _dispatcher.Invoke(() =>
    {
        CloseWarning();
        _warning = new WarningWindow(_display.Locale, untilLock);
        _warning.Show();
    });

    private void OnDisplayChanged(object? sender, EventArgs e) =>
        _dispatcher.BeginInvoke(() => { if (_visible) Rebuild(); });

    private void OnPowerChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
            _dispatcher.BeginInvoke(() => { if (_visible) Rebuild(); });
    }

    private void Rebuild()
    {
        CloseWindows();
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            var window = new OverlayWindow(screen, _display, _gateway, _stopGateway);
            _windows.Add(window);
            window.Show();
        }
        // Showing the overlay clears a pending lock warning, so both never appear at once.
        CloseWarning();
    }

    private void CloseWindows()
    {
        foreach (var w in _windows)
            w.CloseForReal();
        _windows.Clear();
    }

    private void CloseWarning()
    {
        _warning?.Close();
        _warning = null;
    }

    public void Dispose()
    {
        SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
        SystemEvents.PowerModeChanged -= OnPowerChanged;
    }
}
