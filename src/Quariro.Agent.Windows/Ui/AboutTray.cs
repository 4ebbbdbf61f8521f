using System.Windows.Forms;
using System.Windows.Threading;

namespace Quariro.Agent.Windows.Ui;

/// <summary>The tray icon behind the About window, opened by a click on the Quariro seal — or, given a session, the
/// session's bill, with a My Session · About menu.</summary>
public sealed class AboutTray : IDisposable
{
    private readonly NotifyIcon _icon;
    private AboutWindow? _window;

    public AboutTray(Func<string> locale, SessionStripHost? session = null)
    {
        _icon = new NotifyIcon { Icon = QuariroIcon.Load(), Text = OverlayText.AboutTrayTip(locale()), Visible = true };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            // The work is handed to the WPF dispatcher because it creates WPF windows. With no
            // current Application the click is silently dropped.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // While a session is running, the left click shows its bill instead of About.
                if (session is { HasSession: true })
                {
                    session.ShowBill();
                }
                else
                {
                    Open(locale());
                }
            }));
        };
        if (session is not null)
        {
            // Only a tray with a session gets a menu. Without one, a right click does nothing.
            _icon.ContextMenuStrip = BuildMenu(locale, session);
            // The information screen's About opens the same window the seal does.
            session.AboutRequested += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => Open(locale())));
        }
    }

    /// <summary>The tray menu — My Session · About, relabelled in the current language each time it opens.</summary>
    private ContextMenuStrip BuildMenu(Func<string> locale, SessionStripHost session)
    {
        var mySession = new ToolStripMenuItem();
        var about = new ToolStripMenuItem();
        mySession.Click += (_, _) => session.ShowMySession();
        about.Click += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => Open(locale())));
        var menu = new ContextMenuStrip { Items = { mySession, about } };
        menu.Opening += (_, _) =>
        {
            var lang = locale();
            menu.RightToLeft = lang == "ar" ? System.Windows.Forms.RightToLeft.Yes : System.Windows.Forms.RightToLeft.No;
            mySession.Text = SessionText.ShowMySession(lang);
            // HasSession is read synchronously on the WPF dispatcher. With no Application the
            // result is null, which is not true, so the item stays disabled.
            mySession.Enabled = System.Windows.Application.Current?.Dispatcher.Invoke(() => session.HasSession) == true;
            about.Text = OverlayText.AboutWindowTitle(lang);
        };
        return menu;
    }

    private void Open(string locale)
    {
        // Reuses a visible window rather than stacking a second. A closed one reads as not visible
        // and is rebuilt in the locale current at that moment.
        if (_window is { IsVisible: true })
        {
            _window.Activate();
            return;
        }
        _window = new AboutWindow(locale);
        _window.Show();
        _window.Activate();
    }

    public void Dispose()
    {
        // Hidden before disposal so the tray does not keep a stale icon until the mouse passes
        // over it.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
