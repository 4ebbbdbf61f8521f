using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Quariro.Agent.Windows.Ui;

/// <summary>The look of the session computer's windows, held here so they
/// stay one decision.</summary>
internal static class SessionWindowKit
{
	public const double Margin = 16;

	public const double StripHeight = 62;

	public static void Configure(Window window, string locale, double width, double height)
	{
		window.WindowStyle = WindowStyle.None;
		// Transparency only works with WindowStyle None, set above, and must be set before the
		// window is first shown.
		window.AllowsTransparency = true;
		window.Background = Brushes.Transparent;
		window.ResizeMode = ResizeMode.NoResize;
		window.Topmost = true;
		window.ShowInTaskbar = false;
		// The strip must keep the typing target, so a late change of the
		// displayed figures never steals the focus from a lock entry buffer.
		window.ShowActivated = false;
		window.FontFamily = Theme.Body;
		// The flow direction follows the locale, so a right-to-left language mirrors the whole
		// window.
		window.FlowDirection = NeonKit.Flow(locale);
		window.Width = width;
		window.Height = height;
		// This pins the window to the top-right corner of the work area, inset by Margin, so the
		// taskbar never covers it.
		window.Left = SystemParameters.WorkArea.Right - width - Margin;
		window.Top = SystemParameters.WorkArea.Top + Margin;
	}

	public static Border Panel(double radius, Brush edge, UIElement child, Thickness padding)
	{
		return new Border
		{
			Background = Theme.PanelFill,
			BorderBrush = edge,
			BorderThickness = new Thickness(1.5),
			CornerRadius = new CornerRadius(radius),
			Padding = padding,
			Child = child
		};
	}

	/// <summary>
	/// At Normal level the accent is the plain text brush, not a separate colour.
	/// </summary>
	public static Brush Accent(StripLevel level) => level switch
	{
		StripLevel.Warning => Solid(Theme.Gold),
		StripLevel.Critical => Solid(Theme.Danger),
		_ => Theme.Text
	};

	public static Brush Edge(StripLevel level) => level switch
	{
		StripLevel.Warning => Theme.Gradient(Theme.Gold, Theme.GoldLight, 35),
		StripLevel.Critical => Theme.Gradient(Theme.Danger, Theme.Gold, 35),
		_ => Theme.NeonGradient(35)
	};

	/// <summary>A circular action on the strip.</summary>
	public static Border RoundButton(string glyph, string tip, Action onClick)
	{
		var button = new Border
		{
			Width = 26,
			Height = 26,
			CornerRadius = new CornerRadius(13),
			Background = Theme.Gradient(
				Color.FromArgb(85, 90, 209, 255),
				Color.FromArgb(34, 90, 209, 255),
				45),
			BorderBrush = new SolidColorBrush(Color.FromArgb(136, 90, 209, 255)),
			BorderThickness = new Thickness(1),
			Margin = new Thickness(0, 2, 0, 2),
			Cursor = Cursors.Hand,
			ToolTip = tip,
			Child = NeonKit.Icon(glyph, 11, Theme.Text)
		};

		// Handled on the way up: the window never takes the click itself, so a
		// press does not hand the focus away from the lock-screen typing target.
		button.MouseLeftButtonUp += (_, e) =>
		{
			e.Handled = true;
			onClick();
		};
		// The press is swallowed as well, so neither half of the click reaches the window.
		button.MouseLeftButtonDown += (_, e) => e.Handled = true;
		return button;
	}

	/// <summary>
	/// Figures stay left-to-right even in a right-to-left window, so clock digits and amounts are
	/// never reversed.
	/// </summary>
	public static TextBlock Value(string text, double size, Brush brush)
	{
		return new TextBlock
		{
			Text = text,
			FontFamily = Theme.Display,
			FontSize = size,
			FontWeight = FontWeights.Bold,
			Foreground = brush,
			FlowDirection = FlowDirection.LeftToRight,
			HorizontalAlignment = HorizontalAlignment.Left
		};
	}

	public static TextBlock Caption(string text, double size, Brush brush)
	{
		return new TextBlock
		{
			Text = text,
			FontFamily = Theme.Body,
			FontSize = size,
			Foreground = brush,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
	}

	private static SolidColorBrush Solid(Color color)
	{
		var brush = new SolidColorBrush(color);
		// Freezing makes the brush read-only, so it can be shared and used from any thread.
		brush.Freeze();
		return brush;
	}
}
