using System.Globalization;
using System.Text.Json;

namespace Quariro.Agent.Core.Protocol;

/// <summary>Parses the <c>session.view</c> feed into a SessionView.
/// <see cref="ProtocolParser.ParseSession"/> is the public entry.
/// Strict: a malformed or oversized aggregate is rejected.</summary>
internal static class SessionViewParser
{
    // Ceilings on list lengths and money values.
    public const int MaxDevices = 40;
    public const int MaxItems = 60;
    private const int MaxText = 200;
    private const int MaxMoney = int.MaxValue; // 2147483647

    public static SessionViewMessage? Parse(JsonElement root)
    {
        if (!Long(root, "seq", out var seq) || seq < 1) return null;
        // Unlike ProtocolParser, serverNow here is a required non-nullable value.
        if (!Date(root, "serverNow", out var serverNow)) return null;

        // The `session` value itself must be an object OR an explicit null.
        if (!root.TryGetProperty("session", out var sess)) return null;
        // An explicit null yields a message with no view; a missing session key rejects the
        // message.
        if (sess.ValueKind == JsonValueKind.Null) return new SessionViewMessage(seq, null, serverNow);

        var view = ReadView(sess);
        return view == null ? null : new SessionViewMessage(seq, view, serverNow);
    }

    /// <summary>Reads a present, non-null SessionView object. Null on kind/element failure.</summary>
    private static SessionView? ReadView(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        // Only "timed" and "open" pass; any other kind rejects the view.
        if (!Text(e, "kind", out var kind) || kind is not ("timed" or "open")) return null;
        if (!Date(e, "startedAt", out var startedAt)) return null;
        if (!Date(e, "serverNow", out var serverNow)) return null;
        if (!Text(e, "currency", out var currency)) return null;
        if (!NullableDate(e, "lockAt", out var lockAt)) return null;

        // One bad device or item rejects the entire view, so the feed never yields a partial bill.
        if (!List(e, "devices", MaxDevices, ReadDevice, out var devices)) return null;
        if (!List(e, "items", MaxItems, ReadItem, out var items)) return null;
        if (!ReadMore(e, out var more)) return null;

        return new SessionView(kind, startedAt, lockAt, devices, items, more, currency, serverNow);
    }

    private static SessionViewDevice? ReadDevice(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        if (!Text(e, "name", out var name)) return null;
        if (!Text(e, "type", out var type)) return null;
        if (!Date(e, "startedAt", out var startedAt)) return null;
        if (!NullableDate(e, "endedAt", out var endedAt)) return null;
        // Held to 0..int.MaxValue although stored as a long.
        if (!Long(e, "ratePerHourMinor", out var rate) || rate < 0 || rate > MaxMoney) return null;
        // `self` must be an actual boolean — a truthy string/number is malformed, not true.
        if (!e.TryGetProperty("self", out var selfEl)
            || (selfEl.ValueKind != JsonValueKind.True && selfEl.ValueKind != JsonValueKind.False))
            return null;
        // The kind check above guarantees GetBoolean will not throw.
        var self = selfEl.GetBoolean();

        return new SessionViewDevice(name, type, startedAt, endedAt, rate, self);
    }

    private static SessionViewItem? ReadItem(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        if (!Text(e, "name", out var name)) return null;
        if (!Long(e, "quantity", out var qty) || qty < 0 || qty > MaxMoney) return null;
        if (!Long(e, "unitPriceMinor", out var unit) || unit < 0 || unit > MaxMoney) return null;
        // The bound checked above means the int cast cannot truncate.
        return new SessionViewItem(name, (int)qty, unit);
    }

    /// <summary>`moreItems` absent or explicit null is valid. A PRESENT non-null member must be
    /// an object `{count, totalMinor}` — `count` a non-negative int, `totalMinor` a non-negative,
    /// bounded long. Non-object or out-of-range → false.</summary>
    private static bool ReadMore(JsonElement e, out SessionViewMore? more)
    {
        more = null;
        if (!e.TryGetProperty("moreItems", out var el) || el.ValueKind == JsonValueKind.Null)
            return true; // absent or explicit null is valid
        if (el.ValueKind != JsonValueKind.Object) return false;
        if (!Long(el, "count", out var count) || count < 0 || count > MaxMoney) return false;
        // totalMinor has its own ceiling, far above MaxMoney, so a total may exceed any single
        // price.
        if (!Long(el, "totalMinor", out var total) || total < 0 || total > 9223372036854775L) return false;
        more = new SessionViewMore((int)count, total);
        return true;
    }

    /// <summary>Reads a required array with a hard length ceiling, mapping each element with
    /// <paramref name="read"/>; any null mapping (or absence / over-bound) fails the whole list.</summary>
    private static bool List<T>(JsonElement e, string name, int max,
        Func<JsonElement, T?> read, out IReadOnlyList<T> list) where T : class
    {
        var acc = new List<T>();
        // Assigned before any early return so the out list is never null, even when the method
        // returns false.
        list = acc; // never null
        // Length is checked before mapping, so an over-length array costs no element parsing.
        if (!e.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Array
            || el.GetArrayLength() > max)
            return false;
        foreach (var child in el.EnumerateArray())
        {
            var r = read(child);
            if (r == null) return false;
            acc.Add(r);
        }
        return true;
    }

    /// <summary>Bounded present, non-empty string (NO length-clamping of accepted fields).</summary>
    private static bool Text(JsonElement e, string name, out string? value)
    {
        value = "";
        if (!e.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return false;
        var s = el.GetString();
        if (string.IsNullOrEmpty(s) || s.Length > MaxText) return false;
        value = s;
        return true;
    }

    private static bool Long(JsonElement e, string name, out long value)
    {
        value = 0;
        return e.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out value);
    }

    /// <summary>Required ISO-8601 date-time, normalised to UTC.</summary>
    private static bool Date(JsonElement e, string name, out DateTimeOffset value)
    {
        // On failure the value stays default; callers must check the bool.
        value = default;
        if (!e.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String) return false;
        return DateTimeOffset.TryParse(
            el.GetString(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out value);
    }

    /// <summary>Optional (nullable) date-time: absent or explicit null is valid.</summary>
    private static bool NullableDate(JsonElement e, string name, out DateTimeOffset? value)
    {
        value = null;
        if (!e.TryGetProperty(name, out var el) || el.ValueKind == JsonValueKind.Null)
            return true;
        if (!Date(e, name, out var d)) return false;
        value = d;
        return true;
    }
}
