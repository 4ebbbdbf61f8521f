using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Quariro.Agent.Windows.Ui;

/// <summary>Neon building blocks for chrome built in code: cards, icon tiles, status pills, keys, and
/// the glowing logo and text.</summary>
internal static class NeonKit {
    /// <summary>Right-to-left for the Arabic locale; the rtl flip of every horizontal layout.</summary>
    public static FlowDirection Flow(string locale) => locale == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>A single glyph (a ⚙ ⏳ ✕) as a TextBlock in the icon font. FlowDirection stays LTR:
    /// a glyph is never mirrored by the reading direction.</summary>
    public static TextBlock Icon(string glyph, double size, Brush brush) => new() {
        Text = glyph, FontFamily = Theme.Icons, FontSize = size, Foreground = brush,
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
        FlowDirection = FlowDirection.LeftToRight,
    };

    /// <summary>Marks primary content with a soft glow halo in the given neon color.</summary>
    public static T Glow<T>(this T element, Color color, double blur = 22.0, double opacity = 0.6) where T : UIElement {
        // DropShadowEffect with zero depth sits evenly around the element as a halo instead of an
        // offset shadow. The effect replaces any Effect already set. Returning the element lets
        // Glow chain inside initializers and expression bodies.
        element.Effect = new DropShadowEffect { Color = color, BlurRadius = blur, ShadowDepth = 0, Opacity = opacity };
        return element;
    }

    /// <summary>Glass card with a neon edge.</summary>
    public static Border Card(UIElement child, double maxWidth = 780, Thickness? padding = null) => new() {
        Background = Theme.Glass, CornerRadius = new CornerRadius(28), BorderThickness = new Thickness(1.5),
        BorderBrush = Theme.NeonGradient(35), Padding = padding ?? new Thickness(56, 36, 56, 34),
        MaxWidth = maxWidth, MinWidth = Math.Min(560, maxWidth),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        Child = child,
    };

    /// <summary>Centered neon display text. An empty <paramref name="optional"/> text
    /// collapses instead.</summary>
    public static TextBlock NeonText(string text, double size, bool optional = false) {
        // The glow is attached when the block is built, so a block that starts collapsed still
        // glows once it is shown.
        var block = new TextBlock {
            Text = text, FontFamily = Theme.Display, FontSize = size, FontWeight = FontWeights.Bold,
            Foreground = Theme.NeonGradient(0), TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2),
        }.Glow(Theme.Blue, 26, 0.5);
        // Visibility is decided once, from the text passed in here; setting Text later does not
        // un-collapse the block. A non-optional empty block stays visible and keeps its margin in
        // the layout.
        if (optional && string.IsNullOrWhiteSpace(text)) {
            block.Visibility = Visibility.Collapsed;
        }

        return block;
    }

    /// <summary>The full brand mark: the logo with a soft sky glow.</summary>
    public static Image GlowLogo(double size) => Visuals.Logo(size).Glow(Theme.Sky, 44, 0.62);

    /// <summary>A circular frosted tile around a neon glyph (title bar, status pill, chips).</summary>
    public static Border IconTile(string glyph, Color accent, double size = 44) => new() {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
        Background = Theme.Gradient(Color.FromArgb(85, accent.R, accent.G, accent.B), Color.FromArgb(30, accent.R, accent.G, accent.B), 45),
        BorderBrush = new SolidColorBrush(Color.FromArgb(153, accent.R, accent.G, accent.B)), BorderThickness = new Thickness(1),
        Child = Icon(glyph, size * 0.46, new SolidColorBrush(accent)),
    };

    /// <summary>Pill: a neon tile holding the glyph, and the line, tinted by the accent color.</summary>
    public static Border StatusPill(string locale, string glyph, string text, Color accent) {
        var label = Visuals.Text(text, 27, Theme.Text, FontWeights.Bold);
        label.Margin = new Thickness(14, 0, 14, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        // Only the row's FlowDirection follows the locale. Children are added tile first, so the
        // tile leads: left in English, right in Arabic. The glyph inside keeps its own
        // left-to-right direction and is never mirrored.
        var row = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = Flow(locale), HorizontalAlignment = HorizontalAlignment.Center };
        // A 50-unit tile here instead of the default 44 matches the larger 27-point label.
        row.Children.Add(IconTile(glyph, accent, 50));
        row.Children.Add(label);
        return new Border {
            CornerRadius = new CornerRadius(40),
            Background = new SolidColorBrush(Color.FromArgb(38, accent.R, accent.G, accent.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(176, accent.R, accent.G, accent.B)), BorderThickness = new Thickness(1.5),
            Padding = new Thickness(12, 8, 24, 8), Margin = new Thickness(0, 14, 0, 10), HorizontalAlignment = HorizontalAlignment.Center,
            Child = row,
        };
    }

    /// <summary>A key cap for the hints: deep, gently neon edge, always left-to-right.</summary>
    public static Border KeyCap(string key) => new() {
        Background = Theme.Gradient(Color.FromRgb(36, 42, 92), Color.FromRgb(18, 21, 54), 90),
        BorderBrush = new SolidColorBrush(Color.FromRgb(86, 102, 180)), BorderThickness = new Thickness(1, 1, 1, 3),
        CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 2, 12, 3), MinWidth = 42, VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = key, FontFamily = Theme.Display, FontSize = 21, FontWeight = FontWeights.Bold, Foreground = Theme.SkyBrush, FlowDirection = FlowDirection.LeftToRight, VerticalAlignment = VerticalAlignment.Center },
    };

    /// <summary>Hint row: a key cap + hint text.</summary>
    public static StackPanel KeyHint(string locale, string key, string label) {
        var text = Visuals.Text(label, 20, Theme.Muted, null);
        text.Margin = new Thickness(12, 0, 12, 0);
        text.VerticalAlignment = VerticalAlignment.Center;
        // Same flip as the status pill: the key cap leads in the reading direction, and its own
        // text stays left-to-right.
        var row = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = Flow(locale), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
        row.Children.Add(KeyCap(key));
        row.Children.Add(text);
        return row;
    }

    /// <summary>Glowing terminal line for prompts and status text. Caller shows it.</summary>
    public static Border TerminalStrip(out TextBlock line) {
        // The out parameter hands the caller the inner TextBlock, so prompts and status text can
        // change without searching the visual tree.
        line = new TextBlock {
            FontFamily = Theme.Body, FontSize = 22, Foreground = Theme.SkyBrush,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 640,
        };
        // The strip starts Collapsed. Nothing here shows it, so the caller must set Visibility to
        // Visible after giving the line text.
        return new Border {
            Background = new SolidColorBrush(Color.FromArgb(176, 2, 4, 18)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(128, Theme.Sky.R, Theme.Sky.G, Theme.Sky.B)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(26, 14, 26, 14), Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed,
            Child = line,
        };
    }

    /// <summary>Info-check chip: icon tile + detail.</summary>
    public static Border Chip(string locale, string glyph, string text, Color accent) {
        // The label margin is 12 on the tile side and 4 on the far side. Under RTL the row
        // mirrors, so the wider gap stays next to the tile.
        var line = Visuals.Text(text, 22, Theme.Text, FontWeights.Bold);
        line.Margin = new Thickness(12, 0, 4, 0);
        line.VerticalAlignment = VerticalAlignment.Center;
        var row = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = Flow(locale) };
        row.Children.Add(IconTile(glyph, accent, 40));
        row.Children.Add(line);
        var chip = new Border {
            CornerRadius = new CornerRadius(30), Background = new SolidColorBrush(Color.FromArgb(48, 8, 19, 31)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(153, accent.R, accent.G, accent.B)), BorderThickness = new Thickness(1.2),
            Padding = new Thickness(8, 6, 18, 6),
            Child = row,
        };
        // A chip with empty or whitespace text collapses entirely, checked once at build time, so
        // a missing detail leaves no empty pill.
        if (string.IsNullOrWhiteSpace(text)) {
            chip.Visibility = Visibility.Collapsed;
        }

        return chip;
    }

    /// <summary>A thin neon rule between card sections.</summary>
    public static Border Divider() => new() {
        Height = 1.5, Background = Theme.NeonGradient(0), Opacity = 0.55,
        Margin = new Thickness(0, 6, 0, 10), CornerRadius = new CornerRadius(1),
    };
}
