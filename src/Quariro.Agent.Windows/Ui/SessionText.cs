/*
 * Supplies the fixed captions and tooltips of the strip and the card. Each method returns the
 * Arabic text when the locale is exactly "ar", and the English text for any other value.
 */
using System.Globalization;

namespace Quariro.Agent.Windows.Ui;

internal static class SessionText
{
    public static string TimeLeft(string locale) => locale == "ar" ? "الوقت المتبقي" : "Time left";

    public static string TimeSpent(string locale) => locale == "ar" ? "الوقت المنقضي" : "Time spent";

    public static string Cost(string locale) => locale == "ar" ? "التكلفة حتى الآن" : "Cost so far";

    public static string YourBill(string locale) => locale == "ar" ? "فاتورتك" : "Your bill";

    public static string Total(string locale) => locale == "ar" ? "الإجمالي" : "Total";

    /// <summary>
    /// The count is formatted with the invariant culture, so its digits do not depend on the thread
    /// culture; 3 gives "and 3 more".
    /// </summary>
    public static string AndMore(string locale, int count) => locale == "ar"
        ? "و" + count.ToString(CultureInfo.InvariantCulture) + " أخرى"
        : "and " + count.ToString(CultureInfo.InvariantCulture) + " more";

    public static string Offline(string locale) => locale == "ar" ? "غير متصل" : "offline";

    public static string Minimize(string locale) => locale == "ar" ? "تصغير" : "Minimize";

    public static string Close(string locale) => locale == "ar" ? "إغلاق" : "Close";

    public static string About(string locale) => locale == "ar" ? "حول البرنامج" : "About";

    public static string ShowBill(string locale) => locale == "ar" ? "اضغط لعرض فاتورتك" : "Click to see your bill";

    public static string ShowMySession(string locale) => locale == "ar" ? "عرض جلستي" : "Show my session";

    public static string ThisPc(string locale) => locale == "ar" ? "حاسوبك" : "Your PC";
}
