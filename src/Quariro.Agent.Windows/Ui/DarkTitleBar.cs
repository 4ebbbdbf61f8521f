using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Quariro.Agent.Windows.Ui;

/// <summary>
/// Paints the window's own titlebar dark via the standard DWM caption
/// attributes (Win10 build 19041+ / Win11). Best-effort: on older systems
/// the attributes are ignored and the titlebar stays the system default.
/// </summary>
internal static class DarkTitleBar
{
    private const int UseImmersiveDarkMode = 20;
    private const int BorderColor = 34;
    private const int CaptionColor = 35;
    private const int TextColor = 36;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// The handle exists only from SourceInitialized on, so Apply must run before the window is
    /// shown or the event has already passed.
    /// </summary>
    public static void Apply(Window window) =>
        window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            Set(hwnd, UseImmersiveDarkMode, 1);
            Set(hwnd, CaptionColor, Bgr(0x07, 0x08, 0x1A));   // --void
            Set(hwnd, TextColor, Bgr(0xF4, 0xF6, 0xFF));      // --text-cosmic
            Set(hwnd, BorderColor, Bgr(0x00, 0xA8, 0xC0));    // --cyan-glow
        };

    /// <summary>
    /// DWM takes colours as 0x00BBGGRR. For example, Bgr(0x00, 0xA8, 0xC0) gives 0xC0A800.
    /// </summary>
    private static int Bgr(int r, int g, int b) => (b << 16) | (g << 8) | r;

    /// <summary>
    /// The returned HRESULT is discarded, so an unsupported attribute leaves the default.
    /// </summary>
    private static void Set(nint hwnd, int attribute, int value) =>
        DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int));
}
