/*
 * Builds the About window around AboutPanel.Build in interactive mode, with a gold close button
 * beneath it, inside a card that a Viewbox shrinks to fit the window; the window closes on that
 * button or on Escape.
 */
using System.Windows;
using System.Windows.Input;

namespace Quariro.Agent.Windows.Ui;

/// <summary>The internal build of the About window — every link reachable on one screen.</summary>
internal sealed class AboutWindow : Window
{
    public AboutWindow(string locale)
    {
        Title = "Quariro Pro - " + OverlayText.AboutWindowTitle(locale);
        Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
            typeof(QuariroIcon).Assembly.GetManifestResourceStream(QuariroIcon.FileName));
        // The size is capped by the work area less 24 pixels: on a 1024-wide work area the width
        // is 1000, on a 1920-wide one it stays 1160.
        Width = Math.Min(1160, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(640, SystemParameters.WorkArea.Height - 24);
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Theme.Backdrop;
        FontFamily = Theme.Body;
        DarkTitleBar.Apply(this);

        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(AboutPanel.Build(locale, interactive: true));
        stack.Children.Add(CloseButton(locale));
        // DownOnly lets the Viewbox shrink the card to fit a smaller window while never enlarging
        // it past its natural size.
        Content = new System.Windows.Controls.Viewbox
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            StretchDirection = System.Windows.Controls.StretchDirection.DownOnly,
            Margin = new Thickness(18),
            Child = NeonKit.Card(stack, 1180, new Thickness(30, 26, 30, 24))
        };
        // PreviewKeyDown tunnels from the window down, so Escape is seen here even when a
        // hyperlink inside holds focus.
        PreviewKeyDown += CloseOnEscape;
    }

    private System.Windows.Controls.Border CloseButton(string locale)
    {
        var label = Visuals.Text(OverlayText.CloseButton(locale), 21,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(8, 19, 31)),
            FontWeights.Bold);
        label.Margin = new Thickness(0);
        var button = new System.Windows.Controls.Border
        {
            Background = Theme.GoldGradient(135),
            CornerRadius = new System.Windows.CornerRadius(22),
            Padding = new Thickness(54, 8, 54, 9),
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = label
        };
        // A Border has no Click event, so closing happens on releasing the left mouse button over
        // it.
        button.MouseLeftButtonUp += (_, _) => Close();
        return button;
    }

    private void CloseOnEscape(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }
}
