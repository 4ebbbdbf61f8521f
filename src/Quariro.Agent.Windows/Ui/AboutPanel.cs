/*
 * Builds the About screen's visual tree in code: Build lays out three fixed columns and fills them
 * with the brand stack and two contact cards, each card listing one Row per AboutLink from
 * AboutInfo. The interactive flag travels from Build through ContactCard and Row to Value, the one
 * place that decides whether a channel's value becomes a clickable Hyperlink or stays a plain Run.
 * Layout direction comes from NeonKit.Flow(locale) at each level, while channel values are forced
 * left-to-right.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Quariro.Agent.Windows.Ui;

/// <summary>
/// The About screen's panels — brand and version, support, and developer. Shared by the About window and the
/// rendered strip window.
/// </summary>
internal static class AboutPanel
{
    /// <summary>The three panels side by side: the brand, support on sky, developer on gold.
    /// <paramref name="interactive"/> is false in the rendered strip window, where links are pixels in a
    /// picture and cannot be clicked.</summary>
    public static Grid Build(string locale, bool interactive)
    {
        // The grid is centred rather than stretched, so it keeps its natural 300 + 420 + 420 =
        // 1140 width, and a host that needs it smaller must scale it, as the About window's
        // Viewbox does.
        var grid = new Grid { FlowDirection = NeonKit.Flow(locale), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // Fixed pixel widths keep the panels the same size in both languages; when the flow is
        // right-to-left the grid mirrors, putting column 0, the brand, on the right.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });

        // Column indexes 0, 1 and 2 fix the order brand, support, developer; the accent colour
        // passed with each card tints its border, header tile and row badges.
        Place(grid, Brand(locale), 0);
        Place(grid, ContactCard(locale, Theme.Glyph.Shield, OverlayText.AboutSupportTitle(locale), AboutInfo.Support,
            interactive, Theme.Sky), 1);
        Place(grid, ContactCard(locale, Theme.Glyph.Code, OverlayText.AboutDeveloperTitle(locale), AboutInfo.Developer,
            interactive, Theme.Gold), 2);
        return grid;
    }

    private static void Place(Grid grid, UIElement element, int column)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private static StackPanel Brand(string locale)
    {
        var stack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        stack.Children.Add(NeonKit.GlowLogo(150));
        stack.Children.Add(NeonKit.NeonText("Quariro Pro", 54));
        stack.Children.Add(VersionChip(locale));

        var description = Visuals.Text(OverlayText.AboutDescription(locale), 19, Theme.Muted);
        description.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(description);
        return stack;
    }

    /// <summary>Version number in its own chip, visually separated from the company name.</summary>
    private static Border VersionChip(string locale)
    {
        var text = new TextBlock
        {
            Text = OverlayText.AboutVersion(locale, AboutInfo.Version),
            FontFamily = Theme.Display,
            FontSize = 21,
            FontWeight = FontWeights.Bold,
            Foreground = Theme.SkyBrush,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0)
        };
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, FlowDirection = NeonKit.Flow(locale) };
        row.Children.Add(NeonKit.Icon(Theme.Glyph.Info, 18, Theme.SkyBrush));
        row.Children.Add(text);
        // The chip's fill and border reuse the Sky colour's RGB at alpha 34 and 144 out of 255,
        // giving a faint tint inside a clearer outline.
        return new Border
        {
            CornerRadius = new CornerRadius(20),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(34, Theme.Sky.R, Theme.Sky.G, Theme.Sky.B)),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(144, Theme.Sky.R, Theme.Sky.G, Theme.Sky.B)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 3, 16, 3),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Child = row
        };
    }

    private static Border ContactCard(string locale, string glyph, string title, IEnumerable<AboutLink> links,
        bool interactive, System.Windows.Media.Color accent)
    {
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, FlowDirection = NeonKit.Flow(locale) };
        header.Children.Add(NeonKit.IconTile(glyph, accent, 46));
        var heading = Visuals.Text(title, 23, Theme.Text, FontWeights.Bold);
        heading.Margin = new Thickness(14, 0, 14, 0);
        heading.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        // MaxWidth caps the heading so a long translated title cannot widen the header past its
        // card.
        heading.MaxWidth = 310;
        heading.TextAlignment = TextAlignment.Left;
        header.Children.Add(heading);

        var rows = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        foreach (var link in links)
        {
            rows.Children.Add(Row(locale, link, interactive, accent));
        }

        // Header and divider take their natural height; the star row takes all remaining height,
        // and the rows panel centres itself inside it.
        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var divider = NeonKit.Divider();
        Grid.SetRow(header, 0);
        Grid.SetRow(divider, 1);
        Grid.SetRow(rows, 2);
        content.Children.Add(header);
        content.Children.Add(divider);
        content.Children.Add(rows);

        // Stretching vertically makes both cards as tall as the grid row, so the support and
        // developer cards line up even though one lists three channels and the other two.
        return new Border
        {
            CornerRadius = new CornerRadius(20),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(112, 8, 19, 31)),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(136, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(1.2),
            Padding = new Thickness(20, 20, 20, 14),
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            Child = content
        };
    }

    /// <summary>One support or developer channel: a glow badge, its channel label, and its value beneath it.</summary>
    private static Grid Row(string locale, AboutLink link, bool interactive, System.Windows.Media.Color accent)
    {
        var label = new TextBlock
        {
            Text = link.Label(locale),
            FontFamily = Theme.Body,
            FontSize = 16,
            Foreground = Theme.Muted
        };
        // The value's own flow stays left-to-right, so for Arabic its Right alignment means the
        // visual right edge, the same start side the label and badge take in the mirrored row.
        var value = new TextBlock
        {
            FontFamily = Theme.Display,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = Theme.Text,
            TextWrapping = TextWrapping.Wrap,
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            // Phone numbers and URLs read across regardless of the surrounding language.
            TextAlignment = locale == "ar" ? TextAlignment.Right : TextAlignment.Left
        };
        value.Inlines.Add(Value(link, interactive));

        var labelStack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(14, 0, 4, 0) };
        labelStack.Children.Add(label);
        labelStack.Children.Add(value);

        // The Auto column fits the 42-pixel badge and the star column gives the rest to the label
        // stack, where the value wraps.
        var grid = new Grid { FlowDirection = NeonKit.Flow(locale), Margin = new Thickness(0, 8, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var badge = NeonKit.IconTile(link.Glyph, accent, 42);
        Grid.SetColumn(badge, 0);
        Grid.SetColumn(labelStack, 1);
        grid.Children.Add(badge);
        grid.Children.Add(labelStack);
        return grid;
    }

    /// <summary>The row's value — an underlined link in the About window, plain in the rendered strip (which cannot
    /// be clicked anyway).</summary>
    private static Inline Value(AboutLink link, bool interactive)
    {
        var text = new Run(OverlayText.Ltr(link.Display));
        // Any of three checks leaves plain text: a non-interactive strip, a process where
        // LinkOpener refuses to open links because it runs as SYSTEM, or an href whose scheme is
        // not https, mailto or tel. For example, the support WhatsApp https link passes all three
        // in the About window but stays plain in the strip.
        if (!interactive || !LinkOpener.Allowed || !AboutInfo.IsSafeHref(link.Href))
        {
            return text;
        }
        var hyperlink = new Hyperlink(text) { Foreground = Theme.SkyBrush, TextDecorations = System.Windows.TextDecorations.Underline };
        // The handler captures this row's link; LinkOpener.Open checks Allowed again at click time
        // before handing the href to the shell.
        hyperlink.Click += (_, _) => LinkOpener.Open(link.Href);
        return hyperlink;
    }
}
