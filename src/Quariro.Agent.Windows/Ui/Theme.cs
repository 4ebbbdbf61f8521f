/*
 * Holds the shared colours, brushes, font families and icon glyph strings for the agent's windows.
 * Brush fields are frozen when created, which makes them read-only and shareable across threads.
 * NeonGradient, GoldGradient and Gradient instead build a new frozen brush on each call. Backdrop
 * decodes an embedded image lazily on first read.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Quariro.Agent.Windows.Ui;

/// <summary>Las variables de marca sin traducción, memorizadas para no crear objetos nuevos en cada dibujado.</summary>
internal static class Theme
{
	public static readonly Color Sky = Color.FromRgb(90, 209, 255);

	public static readonly Color Blue = Color.FromRgb(77, 163, 230);

	public static readonly Color Gold = Color.FromRgb(255, 170, 0);

	public static readonly Color GoldLight = Color.FromRgb(255, 184, 0);

	public static readonly Color GoldDeep = Color.FromRgb(254, 155, 0);

	public static readonly Color Danger = Color.FromRgb(255, 77, 109);

	public static readonly Color Ok = Color.FromRgb(50, 213, 131);

	/// <summary>
	/// Freezing makes the brush immutable, so one instance can be handed to any number of elements
	/// or threads.
	/// </summary>
	public static readonly Brush Text = Frozen(Color.FromRgb(243, 245, 246));

	public static readonly Brush Muted = Frozen(Color.FromRgb(169, 184, 201));

	public static readonly Brush SkyBrush = Frozen(Sky);

	public static readonly Brush GoldBrush = Frozen(Gold);

	public static readonly Brush OkBrush = Frozen(Ok);

	public static readonly Brush Glass = Frozen(Color.FromArgb(200, 11, 28, 43));

	public static readonly Brush GlassStrong = Frozen(Color.FromArgb(230, 8, 19, 31));

	/// <summary>
	/// Hover counterpart of PanelFill: same 20-degree angle with lighter stops.
	/// </summary>
	public static readonly Brush PanelFillHover = Frozen(new LinearGradientBrush(
		Color.FromRgb(14, 30, 48),
		Color.FromRgb(28, 58, 88),
		20));

	public static readonly Brush PanelFill = Frozen(new LinearGradientBrush(
		Color.FromRgb(8, 19, 31),
		Color.FromRgb(20, 43, 66),
		20));

	/// <summary>
	/// Pack URI to font files built into this assembly; in each family string, the family after the
	/// comma is used for characters the first one lacks.
	/// </summary>
	private static readonly Uri FontBase =
		new("pack://application:,,,/Quariro.Agent.Windows;component/Ui/Assets/Fonts/");

	public static readonly FontFamily Body = new(FontBase, "./#Manrope, ./#Tajawal");

	public static readonly FontFamily Display = new(FontBase, "./#Space Grotesk, ./#Tajawal");

	public static readonly FontFamily Icons = new("Segoe MDL2 Assets");

	/// <summary>
	/// Lazy defers loading until Backdrop is first read, and its default thread-safe mode runs the
	/// factory only once.
	/// </summary>
	private static readonly Lazy<ImageBrush> BackdropBrush = new(() =>
	{
		var bitmap = new BitmapImage();
		bitmap.BeginInit();
		// The manifest name must match exactly; if it is missing, the throw happens on the first
		// Backdrop read, and Lazy caches that exception for later reads.
		bitmap.StreamSource = typeof(Theme).Assembly.GetManifestResourceStream("lock-bg.jpg")
			?? throw new InvalidOperationException("The backdrop is not embedded.");
		// OnLoad decodes the whole image inside EndInit, so the bitmap no longer depends on the
		// stream and can be frozen at once.
		bitmap.CacheOption = BitmapCacheOption.OnLoad;
		bitmap.EndInit();
		bitmap.Freeze();

		var brush = new ImageBrush(bitmap)
		{
			Stretch = Stretch.UniformToFill,
			AlignmentX = AlignmentX.Center,
			AlignmentY = AlignmentY.Bottom
		};
		brush.Freeze();
		return brush;
	});

	/// <summary>
	/// Stops at 0, 0.5 and 1, with the angle in degrees; each call allocates a new brush.
	/// </summary>
	public static Brush NeonGradient(double angle = 0)
	{
		var stops = new GradientStopCollection
		{
			new GradientStop(Sky, 0),
			new GradientStop(Blue, 0.5),
			new GradientStop(GoldLight, 1)
		};

		return Frozen(new LinearGradientBrush(stops, angle));
	}

	public static Brush GoldGradient(double angle = 135)
	{
		return Frozen(new LinearGradientBrush(GoldLight, GoldDeep, angle));
	}

	public static Brush Gradient(Color from, Color to, double angle = 0)
	{
		return Frozen(new LinearGradientBrush(from, to, angle));
	}

	public static Brush Backdrop => BackdropBrush.Value;

	private static Brush Frozen(Color color)
	{
		var brush = new SolidColorBrush(color);
		brush.Freeze();
		return brush;
	}

	private static Brush Frozen(Brush brush)
	{
		brush.Freeze();
		return brush;
	}

	/// <summary>
	/// These strings only render as icons when drawn in the Icons family.
	/// </summary>
	public static class Glyph
	{
		public const string Lock = "\uE72E";

		public const string Info = "\uE946";

		public const string Mail = "\uE715";

		public const string Globe = "\uE774";

		public const string Chat = "\uE8BD";

		public const string Code = "\uE943";

		public const string Link = "\uE71B";

		public const string Contact = "\uE77B";

		public const string Clock = "\uE121";

		public const string Power = "\uE7E8";

		public const string Monitor = "\uE7F4";

		public const string Check = "\uE73E";

		public const string Key = "\uE192";

		public const string Shield = "\uEA18";

		public const string Cart = "\uE7BF";

		public const string ChevronDown = "\uE70D";

		public const string ChevronUp = "\uE70E";

		public const string Minimize = "\uE921";

		public const string Close = "\uE8BB";

		public const string Home = "\uE80F";
	}
}
