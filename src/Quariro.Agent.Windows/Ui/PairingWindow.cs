/*
 * Shows a topmost pairing window, first with only the logo and title, then, through ShowCode and
 * ShowLinked, with a two-column layout that replaces the whole content. The first Loaded calls
 * PairingFocus.Begin, and Closed calls PairingFocus.End only if Begin ran, so the two stay paired
 * for each window. While the window is open, a one-second dispatcher timer pulls it back to the
 * front and activates it. Every layout is placed in a Viewbox that only scales down, so the fixed
 * pixel sizes shrink on small screens and are never enlarged.
 */
using System;
using System.Windows.Controls;
using Quariro.Agent.Core.Net;
using Color = System.Windows.Media.Color;

namespace Quariro.Agent.Windows.Ui;

/// <summary>
/// The PC's announcement of its pairing code: a topmost window with the logo and
/// title on one side and the code on the other.
/// </summary>
internal sealed class PairingWindow : System.Windows.Window
{
    private readonly string _locale;

    public PairingWindow(string locale)
    {
        _locale = locale;
        Title = "Quariro Pro";
        Width = 1180;
        Height = 640;
        Topmost = true;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        Background = Theme.Backdrop;
        FontFamily = Theme.Body;
        DarkTitleBar.Apply(this);
        // Placeholder content shown until the first ShowCode call replaces it.
        Content = Stage(NeonKit.Card(Visuals.Column(locale,
            NeonKit.GlowLogo(130),
            NeonKit.NeonText(OverlayText.PairingTitle(locale), 42)), 760));
        // Loaded can be raised more than once for the same window, so _counted makes Begin run
        // only on the first one.
        Loaded += (_, _) =>
        {
            if (!_counted)
            {
                _counted = true;
                PairingFocus.Begin();
            }
            Raise();
            _raise.Start();
        };
        _raise.Tick += (_, _) => Raise();
        // Stopping the timer here keeps it from calling Raise and Activate on a closed window.
        Closed += (_, _) =>
        {
            _raise.Stop();
            if (!_counted)
                return;
            _counted = false;
            PairingFocus.End();
        };
    }

    // Re-raised once a second so the window stays above the session's other windows.
    private readonly System.Windows.Threading.DispatcherTimer _raise = new()
    { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// True between the PairingFocus.Begin and PairingFocus.End calls of this window.
    /// </summary>
    private bool _counted;

    private void Raise()
    {
        // Topmost is cleared and then set again, because assigning true while it is already true
        // changes nothing and would not move the window back to the front.
        Topmost = false;
        Topmost = true;
        Activate();
    }

    /// <summary>
    /// Uniform keeps the aspect ratio, and DownOnly shrinks a card too big for the window but never
    /// stretches a smaller one.
    /// </summary>
    private static System.Windows.Controls.Viewbox Stage(System.Windows.UIElement card)
    {
        var stage = new System.Windows.Controls.Viewbox
        {
            Stretch = System.Windows.Media.Stretch.Uniform, StretchDirection = System.Windows.Controls.StretchDirection.DownOnly,
            Margin = new System.Windows.Thickness(18),
            Child = card,
        };
        return stage;
    }

    /// <summary>
    /// The columns are fixed at 400, 2 and 640 pixels, 1042 in all. The locale's flow direction
    /// decides which side column 0 appears on, and the divider sits in the thin middle column.
    /// </summary>
    private static System.Windows.Controls.Border TwoColumns(
        string locale, System.Windows.UIElement left, System.Windows.UIElement right)
    {
        var grid = new System.Windows.Controls.Grid { FlowDirection = NeonKit.Flow(locale) };
        grid.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(400) });
        grid.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(2) });
        grid.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(640) });
        var divider = new System.Windows.Controls.Border
        {
            Opacity = 0.55,
            Background = Theme.NeonGradient(90), CornerRadius = new(1),
            Margin = new(0, 12, 0, 12),
        };
        System.Windows.Controls.Grid.SetColumn(left, 0);
        System.Windows.Controls.Grid.SetColumn(divider, 1);
        System.Windows.Controls.Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(divider);
        grid.Children.Add(right);
        return NeonKit.Card(grid, 1120, new(34, 30, 34, 30));
    }

    /// <summary>
    /// Each call builds the whole layout again, so a new code or device name simply replaces the
    /// old one. The left column holds the logo, title and device row; the right column holds the
    /// code tiles with the hint below them.
    /// </summary>
    public void ShowCode(string code, string deviceName)
    {
        var device = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            FlowDirection = NeonKit.Flow(_locale),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new(0, 4, 0, 0),
        };
        device.Children.Add(NeonKit.IconTile(Theme.Glyph.Monitor, Theme.Gold, 46));
        device.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = deviceName, FontFamily = Theme.Display, FontSize = 34, FontWeight = System.Windows.FontWeights.Bold,
            Foreground = Theme.GoldBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new(14, 0, 14, 0),
        });
        var left = Visuals.Column(_locale,
            NeonKit.GlowLogo(150),
            NeonKit.NeonText(OverlayText.PairingTitle(_locale), 38),
            device);
        left.Margin = new(0, 0, 18, 0);
        var right = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            FlowDirection = NeonKit.Flow(_locale),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new(0, 26, 0, 0),
        };
        right.Children.Add(NeonKit.Icon(Theme.Glyph.Info, 22, Theme.Muted));
        var hint = Visuals.Text(OverlayText.PairingHint(_locale), 21, Theme.Muted);
        hint.Margin = new(10, 0, 10, 0);
        right.Children.Add(hint);
        var panel = Visuals.Column(_locale, CodeTiles(code), right);
        panel.Margin = new(18, 0, 0, 0);
        Content = Stage(TwoColumns(_locale, left, panel));
    }

    /// <summary>
    /// The code, title and device row are dropped; only the logo stays on the left, and a glowing
    /// check with the linked message appears on the right.
    /// </summary>
    public void ShowLinked(string deviceName)
    {
        var left = Visuals.Column(_locale, NeonKit.GlowLogo(150));
        left.Margin = new(0, 0, 18, 0);
        var status = NeonKit.Glow(NeonKit.IconTile(Theme.Glyph.Check, Theme.Ok, 104), Theme.Ok);
        status.Margin = new(0, 6, 0, 8);
        var right = Visuals.Column(_locale, status,
            Visuals.Text(OverlayText.Linked(_locale, deviceName), 40, Theme.OkBrush, System.Windows.FontWeights.Bold));
        right.Margin = new(18, 0, 0, 0);
        Content = Stage(TwoColumns(_locale, left, right));
    }

    /// <summary>The code as one tall tile per character.</summary>
    private static System.Windows.Controls.StackPanel CodeTiles(string code)
    {
        // The row always runs left to right, so the characters of the code keep their order even
        // when the locale makes the window right to left.
        var row = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        // One tile per character, each 52 pixels wide plus 4 on each side; a four-character code
        // like 4K7Q takes 240 pixels, and an empty code gives an empty row.
        foreach (var ch in code)
        {
            var tile = new System.Windows.Controls.Border
            {
                Width = 52, Height = 78, CornerRadius = new(12),
                Margin = new(4, 0, 4, 0),
                Background = Theme.Gradient(Color.FromRgb(28, 32, 78), Color.FromRgb(10, 12, 38), 90),
                BorderBrush = Theme.NeonGradient(90), BorderThickness = new(1.5),
            };
            tile.Child = NeonKit.Glow(new System.Windows.Controls.TextBlock
            {
                Text = ch.ToString(), FontFamily = Theme.Display, FontSize = 50, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = Theme.Text,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            }, Theme.Sky, 18, 0.55);
            row.Children.Add(tile);
        }
        return row;
    }
}
