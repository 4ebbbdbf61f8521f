using System.Drawing;

namespace Quariro.Agent.Windows.Ui;

/// <summary>The Quariro seal — one embedded source for the tray icon, and both the title-bar and taskbar icons.</summary>
internal static class QuariroIcon
{
    /// <summary>The manifest resource name of the embedded icon.</summary>
    internal const string FileName = "quariro.ico";

    /// <summary>A fresh icon over the same seal — callers dispose it, like every Drawing.Icon.</summary>
    public static Icon Load()
    {
        // A missing resource fails loudly here instead of handing a null stream to Icon. The
        // stream is only kept while the icon is constructed.
        using var stream = typeof(QuariroIcon).Assembly.GetManifestResourceStream(FileName)
            ?? throw new InvalidOperationException("The Quariro icon is not embedded.");
        return new Icon(stream);
    }
}
