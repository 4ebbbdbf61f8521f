/*
 * Drives the strip and the bill card from three inputs: the latest SessionView, the unlocked flag
 * and the offline flag. Each entry point runs through OnUi and then calls Render. Render closes
 * everything when there is no view or the flag is false. Otherwise it creates the strip on demand,
 * applies the StripState mode and starts a one-second timer. Each tick recomputes StripFigures
 * from server-adjusted time and pushes them to the strip and any open card, and StripState.Changed
 * re-renders.
 */
using System.Windows.Threading;
using Quariro.Agent.Core.Billing;
using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Windows.Ui;

/// <summary>
/// Owns the billing strip and its bill card. Work is marshalled onto the
/// dispatcher thread before it touches either window.
/// </summary>
public sealed class SessionStripHost : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly StripState _state = new();
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };

    private string _locale;
    private SessionView? _view;
    /// <summary>
    /// Server time minus local UTC, taken from each view. For example, ServerNow of 12:00:05
    /// received at local 12:00:00 gives +5 s, and Now adds that back so the figures follow the
    /// server clock.
    /// </summary>
    private TimeSpan _clockOffset;
    private bool _unlocked;
    private bool _offline;
    private SessionStripWindow? _strip;
    private SessionCardWindow? _card;

    public SessionStripHost(Dispatcher dispatcher, string locale = "en")
    {
        _dispatcher = dispatcher;
        _locale = locale == "ar" ? "ar" : "en";
        _state.Changed += () => OnUi(Render);
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>"Your bill": bring the strip out and open the bill card.</summary>
    public void ShowBill() => OnUi(() =>
    {
        if (_view is null) return;
        _state.Open();
        Render();
        // Opens the card only when none is shown, because ToggleCard would close an open one.
        if (_card is null) ToggleCard();
    });

    /// <summary>"Show my session": bring the strip back out.</summary>
    public void ShowMySession() => OnUi(() =>
    {
        if (_view is null) return;
        _state.Open();
        Render();
    });

    public void OnSessionView(SessionView? view) => OnUi(() =>
    {
        // A session counts as new when a view arrives after no view, or with a different
        // StartedAt. Repeated views of the same session therefore keep the current strip mode.
        bool newSession = view is not null
            && (_view is null || _view.StartedAt != view.StartedAt);
        _view = view;
        if (view is null)
        {
            _state.OnSessionEnded();
        }
        else
        {
            _clockOffset = view.ServerNow - DateTimeOffset.UtcNow;
            if (newSession) _state.OnNewSession();
        }
        Render();
    });

    public void OnUnlocked(bool unlocked) => OnUi(() =>
    {
        _unlocked = unlocked;
        Render();
    });

    public void SetLocale(string locale) => OnUi(() =>
    {
        string next = locale == "ar" ? "ar" : "en";
        if (next == _locale) return;
        _locale = next;
        // Both windows build their locale text at construction, so they are closed and Render
        // rebuilds them.
        CloseWindows();
        Render();
    });

    public void SetOffline(bool offline) => OnUi(() =>
    {
        _offline = offline;
        Tick();
    });

    public void Dispose() => OnUi(() =>
    {
        _timer.Stop();
        CloseWindows();
    });

    public bool HasSession => _view is not null;

    public event Action? AboutRequested;

    private DateTimeOffset Now => DateTimeOffset.UtcNow + _clockOffset;

    private void Render()
    {
        if (_view is null || !_unlocked)
        {
            _timer.Stop();
            CloseWindows();
            return;
        }

        StripMode mode = _state.Mode;
        if (_strip is null)
        {
            _strip = new SessionStripWindow(_locale, mode,
                toggleCard: ToggleCard,
                minimize: _state.Minimize,
                close: _state.Close,
                expand: _state.Open);
            SessionStripWindow window = _strip;
            window.Closed += (_, _) =>
            {
                // Clears the field only if it still points to this window, so a strip that closes
                // after being replaced does not drop the newer one.
                if (ReferenceEquals(_strip, window)) _strip = null;
            };
            window.Show();
        }
        _strip.SetMode(mode);
        // The card hangs under the expanded strip, so any other mode closes it.
        if (mode != StripMode.Expanded) CloseCard();
        _timer.Start();
        Tick();
    }

    private void Tick()
    {
        if (_view is not { } view || _strip is null) return;
        var figures = StripFigures.From(view, Now, _locale, _offline);
        _strip.Apply(figures);
        _card?.Refresh(view, Now);

        // Reaching the last minute notifies StripState, which may change mode and fire Changed,
        // leading to a re-render.
        if (figures.LastMinute) _state.OnLastMinute();
    }

    private void ToggleCard()
    {
        if (_card is not null)
        {
            CloseCard();
            return;
        }
        if (_view is null) return;

        _card = new SessionCardWindow(_locale, openAbout: () => AboutRequested?.Invoke());
        // A left click or Escape closes the card by itself, so the strip is told here too.
        _card.Closed += (_, _) => { _card = null; _strip?.SetCardOpen(false); };
        _card.Refresh(_view, Now);
        _card.Show();
        _strip?.SetCardOpen(true);
    }

    private void CloseCard()
    {
        SessionCardWindow? card = _card;
        // The field is cleared before Close, so the Closed handler and any re-entrant call see no
        // card.
        _card = null;
        _strip?.SetCardOpen(false);
        card?.Close();
    }

    private void CloseWindows()
    {
        CloseCard();
        SessionStripWindow? strip = _strip;
        _strip = null;
        strip?.Close();
    }

    private void OnUi(Action action)
    {
        // Invoke is synchronous, so a caller on another thread waits until the action has run.
        if (_dispatcher.CheckAccess()) action();
        else _dispatcher.Invoke(action);
    }
}
