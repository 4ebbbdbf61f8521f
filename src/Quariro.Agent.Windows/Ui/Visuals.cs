/*
 * Factory helpers that build the small WPF pieces used by the agent's windows: centered wrapping
 * text, the embedded logo image, logo rows, columns, and the toast card shown by the countdown and
 * warning windows. The logo bitmap is decoded once from an embedded resource on first use and
 * shared by every Image built from it. In LogoRow and Column, the locale only sets flow direction,
 * and "ar" gives right-to-left.
 */
namespace Quariro.Agent.Windows.Ui;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static class Visuals
{
    /// <summary>
    /// Lazy means the resource is read only when a logo is first needed. If it is missing, the
    /// exception is thrown on first access and cached by Lazy for every later access.
    /// </summary>
    private static readonly Lazy<BitmapImage> LogoImage = new(() =>
    {
        BitmapImage image = new();
        image.BeginInit();
        image.StreamSource = typeof(Visuals).Assembly.GetManifestResourceStream("quariro-3d.png")
            ?? throw new InvalidOperationException("The 3D icon is not embedded.");
        // OnLoad decodes the whole image during EndInit, so the bitmap does not depend on the
        // stream afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        // Frozen so one bitmap can be shared by every logo element and used from any thread.
        image.Freeze();
        return image;
    });

    /// <summary>
    /// Runs the action on the object and hands the object back, so an element can be adjusted
    /// where it is built.
    /// </summary>
    public static T Also<T>(this T self, Action<T> action)
    {
        action(self);
        return self;
    }

    /// <summary>
    /// Defaults to the theme text brush, normal weight, centered wrapping text and 8-unit vertical
    /// margins. The toast windows override Margin and MaxWidth after building it.
    /// </summary>
    public static TextBlock Text(string text, double size, Brush? brush = null, FontWeight? weight = null) => new()
    {
        Text = text,
        FontFamily = Theme.Body,
        FontSize = size,
        Foreground = brush ?? Theme.Text,
        FontWeight = weight ?? FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        Margin = new(0, 8, 0, 8),
    };

    public static Image Logo(double size) => new()
    {
        Source = LogoImage.Value,
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
        Margin = new(0, 4, 0, 4),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        SnapsToDevicePixels = true,
    };

    public static StackPanel LogoRow(string locale, double size, UIElement content) => new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        FlowDirection = locale == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        Children =
        {
            Logo(size).Also(it => it.Margin = new(12, 0, 12, 0)),
            content,
        },
    };

    /// <summary>
    /// An empty or whitespace-only text collapses the block, so it takes no space in the layout.
    /// </summary>
    public static TextBlock OptionalText(string text, double size, Brush? brush = null, FontWeight? weight = null) =>
        Text(text, size, brush, weight).Also(it =>
        {
            if (string.IsNullOrWhiteSpace(text))
                it.Visibility = Visibility.Collapsed;
        });

    /// <summary>
    /// The border gradient runs from `from` to `to`, and `from` also tints the icon tile. The logo,
    /// text and tile sit in a single row whose order follows the locale's flow direction.
    /// </summary>
    public static Border Toast(string locale, UIElement text, Color from, Color to, string glyph) =>
        new()
        {
            Background = Theme.PanelFill,
            BorderBrush = Theme.Gradient(from, to, 20),
            BorderThickness = new(2),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                FlowDirection = NeonKit.Flow(locale),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    Logo(72).Also(logo => logo.Margin = new(14, 0, 8, 0)),
                    text,
                    NeonKit.IconTile(glyph, from, 52).Also(tile => tile.Margin = new(10, 0, 14, 0)),
                },
            },
        };

    /// <summary>
    /// MaxWidth 900 keeps the column from spreading across wide screens. Children are added in the
    /// order given.
    /// </summary>
    public static StackPanel Column(string locale, params UIElement[] children)
    {
        StackPanel panel = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 900,
            FlowDirection = locale == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        foreach (UIElement child in children)
            panel.Children.Add(child);
        return panel;
    }
}
