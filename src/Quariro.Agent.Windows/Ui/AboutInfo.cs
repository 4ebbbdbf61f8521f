using System.Reflection;

namespace Quariro.Agent.Windows.Ui;

/// <summary>
/// One support or developer channel as the About screen shows it — an icon, its channel name, and its one value (a
/// phone number or an address).
/// </summary>
public sealed record AboutLink(string LabelAr, string LabelEn, string Display, string Href, string Glyph)
{
    /// <summary>
    /// Any locale other than exactly "ar" falls back to English.
    /// </summary>
    public string Label(string locale) => locale == "ar" ? LabelAr : LabelEn;
}

/// <summary>The support and developer channels and the running version, shared by every About surface.</summary>
public static class AboutInfo
{
    public static readonly IReadOnlyList<AboutLink> Support =
    [
        new("واتساب", "WhatsApp", "010 0000 0001", "https://wa.me/201000000001", Theme.Glyph.Chat),
        new("البريد الإلكتروني", "Email", "support@helpdesk.example", "mailto:support@helpdesk.example", Theme.Glyph.Mail),
        new("الموقع", "Website", "helpdesk.example", "https://helpdesk.example/", Theme.Glyph.Globe)
    ];

    public static readonly IReadOnlyList<AboutLink> Developer =
    [
        new("واتساب", "WhatsApp", "+20 100 000 0002", "https://wa.me/201000000002", Theme.Glyph.Chat),
        new("لينكدإن", "LinkedIn", "developer-profile", "https://www.linkedin.com/in/developer-profile/", Theme.Glyph.Link)
    ];

    /// <summary>The running build's version, in three parts.</summary>
    public static string Version =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Only https, mailto and tel addresses ever become a link.</summary>
    public static bool IsSafeHref(string href) =>
        Uri.TryCreate(href, UriKind.Absolute, out var uri)
        && uri.Scheme is "https" or "mailto" or "tel";

    /// <summary>The About screen as plain text.</summary>
    public static string PlainText(string locale)
    {
        var version = Version;
        var lines = new List<string>
        {
            OverlayText.AboutProgram(locale, version),
            "",
            OverlayText.AboutSupportTitle(locale)
        };
        // Each channel becomes "Label: value". Blank lines split the program, support, developer
        // and closing sections.
        lines.AddRange(Support.Select(l => l.Label(locale) + ": " + OverlayText.Ltr(l.Display)));
        lines.Add("");
        lines.Add(OverlayText.AboutDeveloperTitle(locale));
        lines.AddRange(Developer.Select(l => l.Label(locale) + ": " + OverlayText.Ltr(l.Display)));
        lines.Add("");
        lines.Add(OverlayText.AboutClose(locale));
        return string.Join(Environment.NewLine, lines);
    }
}
