/*
 * Builds the lock overlay's customer-facing strings in Arabic or English from a locale code. Each
 * method takes Arabic only when the locale is exactly "ar", and any other value, null included,
 * gets English. Times go through Format as minutes and seconds. In Arabic lines, Latin tokens such
 * as key names, digits and versions are wrapped by Ltr so the right-to-left layout keeps them in
 * order. The result methods turn emergency-code and password outcomes into text, and the lockout
 * wait appears only for the locked-out case.
 */
using Quariro.Agent.Core.Emergency;

namespace Quariro.Agent.Windows.Ui;

/// <summary>Customer-facing text in Arabic and English.</summary>
public static class OverlayText {
    /// <summary>
    /// Fixed text that depends only on the locale, so every non-"ar" locale gets the same English
    /// sentence.
    /// </summary>
    public static string Locked(string locale) =>
        locale == "ar" ? "هذا الحاسوب مقفل. اطلب من الكاشير فتحه." : "This PC is locked. Ask the cashier to open it.";

    /// <summary>
    /// The line break puts the countdown and the instruction on separate lines. A span of 125.4
    /// seconds reads as 2:06 in both languages.
    /// </summary>
    public static string Warning(string locale, TimeSpan left) => locale == "ar"
        ? $"سيُقفل الحاسوب بعد {Format(left)}\nاطلب من الكاشير تمديد الوقت."
        : $"This PC locks in {Format(left)}\nAsk the cashier to add time.";

    /// <summary>
    /// Only the Arabic line goes through Format, so 90 seconds reads there as 1:30, while the
    /// English line prints the raw number 90.
    /// </summary>
    public static string Shutdown(string locale, int seconds) => locale == "ar"
        ? $"سيُطفأ الحاسوب بعد {Format(TimeSpan.FromSeconds(seconds))}"
        : $"This PC shuts down in {seconds} seconds";

    /// <summary>
    /// The digit count in the text states the code format in both languages, and in Arabic the key
    /// names are wrapped by Ltr.
    /// </summary>
    public static string EmergencyPrompt(string locale) => locale == "ar"
        ? $"اكتب رمز الطوارئ (14 رقمًا) ثم اضغط {Ltr("Enter")}\nللإلغاء اضغط {Ltr("Esc")}"
        : "Emergency code (14 digits), then Enter. Esc to cancel";

    /// <summary>
    /// The method has the same name as the enum, so each arm reaches the enum through its
    /// namespace. lockoutSeconds is read only in the locked-out arm, and any outcome without its
    /// own arm falls to the wrong-code text.
    /// </summary>
    public static string EmergencyResult(string locale, EmergencyResult result, int lockoutSeconds) => result switch {
        Core.Emergency.EmergencyResult.Opened => locale == "ar" ? "تم فتح الحاسوب" : "Opening this PC",
        Core.Emergency.EmergencyResult.LockedOut => locale == "ar"
            ? "محاولات كثيرة. انتظر " + Format(TimeSpan.FromSeconds(lockoutSeconds))
            : "Too many tries. Wait " + Format(TimeSpan.FromSeconds(lockoutSeconds)),
        Core.Emergency.EmergencyResult.NotAvailable => locale == "ar" ? "لا توجد رموز طوارئ على هذا الحاسوب. اطلب من المالك طباعتها." : "No emergency codes on this PC",
        Core.Emergency.EmergencyResult.BadFormat => locale == "ar" ? "الرمز 14 رقمًا" : "The code has 14 digits",
        _ => locale == "ar" ? "الرمز غير صحيح" : "That code is not right",
    };

    /// <summary>Entry menu: emergency code or password.</summary>
    public static string EntryMenu(string locale) => locale == "ar"
        ? $"اضغط {Ltr("1")} لرمز الطوارئ\nاضغط {Ltr("2")} لفتح الحاسوب بكلمة مرور\nللإلغاء اضغط {Ltr("Esc")}"
        : "1 = Emergency code, 2 = Open with a password. Esc to cancel";

    /// <summary>Stop chooser: how long to pause, or a full stop.</summary>
    public static string StopChoose(string locale) => locale == "ar"
        ? $"اختر المدة: {Ltr("1")} = 30 دقيقة، {Ltr("2")} = ساعة، {Ltr("3")} = ساعتان، {Ltr("4")} = 4 ساعات\n{Ltr("F")} = إيقاف كامل\nللإلغاء اضغط {Ltr("Esc")}"
        : "How long? 1 = 30 minutes, 2 = 1 hour, 3 = 2 hours, 4 = 4 hours. F = full stop. Esc to cancel";

    public static string StopConfirmFull(string locale) => locale == "ar"
        ? $"إيقاف كامل: يبقى الحاسوب مفتوحًا للجميع حتى تتم إعادة تفعيل القفل.\nاضغط {Ltr("Enter")} للمتابعة أو {Ltr("Esc")} للإلغاء"
        : "Full stop: this PC stays open to everyone until the lock is turned on again. Enter to continue, Esc to cancel";

    public static string StopPrompt(string locale) => locale == "ar"
        ? $"اكتب كلمة المرور ثم اضغط {Ltr("Enter")}\nللإلغاء اضغط {Ltr("Esc")}"
        : "Type the password, then Enter. Esc to cancel";

    /// <summary>
    /// This follows the same shape as EmergencyResult: lockoutSeconds matters only for LockedOut,
    /// and any outcome without its own arm reads as a wrong password.
    /// </summary>
    public static string StopResult(string locale, StopOutcome outcome, int lockoutSeconds) => outcome switch {
        StopOutcome.Opened => locale == "ar" ? "تم فتح الحاسوب" : "Opening this PC",
        StopOutcome.LockedOut => locale == "ar"
            ? "محاولات كثيرة. انتظر " + Format(TimeSpan.FromSeconds(lockoutSeconds))
            : "Too many tries. Wait " + Format(TimeSpan.FromSeconds(lockoutSeconds)),
        StopOutcome.NotAvailable => locale == "ar" ? "لا توجد كلمة مرور على هذا الحاسوب. اطلب من المالك." : "No password on this PC",
        StopOutcome.BadFormat => locale == "ar" ? "كلمة المرور 6 أحرف على الأقل" : "The password has at least 6 characters",
        _ => locale == "ar" ? "كلمة المرور غير صحيحة" : "That password is not right",
    };

    /// <summary>Shown under the prompt while the password is being checked.</summary>
    public static string Checking(string locale) => locale == "ar" ? "جارٍ التحقق…" : "Checking…";

    public static string PairingTitle(string locale) => locale == "ar" ? "اربط هذا الحاسوب" : "Link this PC";

    public static string PairingHint(string locale) =>
        locale == "ar" ? "أدخل هذا الرمز في Quariro Pro عند الكاشير" : "Enter this code in Quariro Pro at the cashier";

    /// <summary>
    /// The device name is appended exactly as given, after the prefix, in both languages.
    /// </summary>
    public static string Linked(string locale, string deviceName) =>
        locale == "ar" ? "تم الربط بـ " + deviceName : "Linked to " + deviceName;

    public static string AboutWindowTitle(string locale) => locale == "ar" ? "حول البرنامج" : "About";

    /// <summary>What the program is, with its version.</summary>
    public static string AboutProgram(string locale, string version) => locale == "ar"
        ? "Quariro Pro، برنامج الحاسوب، الإصدار " + Ltr(version) + "\nيقفل حاسوب الصالة ويفتحه أثناء الجلسة."
        : "Quariro Pro PC program, version " + version + "\nIt locks this lounge PC and opens it while a session runs.";

    public static string AboutSupportTitle(string locale) => locale == "ar" ? "للتواصل والدعم" : "Contact and support";

    public static string AboutDeveloperTitle(string locale) =>
        locale == "ar" ? "تواصل مع المطوّر (سام ريفرز)" : "Contact the developer (Sam Rivers)";

    public static string AboutClose(string locale) => locale == "ar" ? "للإغلاق اضغط " + Ltr("Esc") : "Esc to close";

    public static string InfoHintLabel(string locale) => locale == "ar" ? "للمعلومات" : "for information";

    public static string AboutCloseLabel(string locale) => locale == "ar" ? "للإغلاق" : "to close";

    /// <summary>
    /// The Arabic line wraps the version in Ltr so a dotted number like 1.2.3 keeps its order
    /// inside the right-to-left sentence.
    /// </summary>
    public static string AboutVersion(string locale, string version) =>
        locale == "ar" ? "الإصدار " + Ltr(version) : "Version " + version;

    /// <summary>The fixed line under the version.</summary>
    public static string AboutDescription(string locale) => locale == "ar"
        ? "يقفل حاسوب الصالة ويفتحه أثناء الجلسة."
        : "It locks this lounge PC and opens it while a session runs.";

    public static string CloseButton(string locale) => locale == "ar" ? "إغلاق" : "Close";

    public static string AboutTrayTip(string locale) => locale == "ar" ? "Quariro Pro: حول البرنامج" : "Quariro Pro: about";
    /// <summary>Wrap a Latin token so the numbers in an Arabic sentence do not reorder under RTL.</summary>
    internal static string Ltr(string word) => "\u200E" + word + "\u200E";

    /// <summary>
    /// Rounds up, so a countdown keeps showing 0:01 until the last fraction of a second has passed
    /// and reaches 0:00 only at or below zero.
    /// </summary>
    public static string Format(TimeSpan left) {
        // Negative spans clamp to 0, and a positive fraction rounds up, so 59.1 seconds becomes
        // 60.
        var seconds = Math.Max(0, (int)Math.Ceiling(left.TotalSeconds));
        // Minutes are never folded into hours, so 3700 seconds reads as 61:40. Seconds always show
        // two digits, so 60 becomes 1:00.
        return $"{seconds / 60}:{seconds % 60:00}";
    }
}
