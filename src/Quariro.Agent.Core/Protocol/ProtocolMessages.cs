/*
 * Immutable records for a session-view message, in which a sequence number and a server time wrap
 * a snapshot of one session's devices, item lines, further-items count and total, and currency.
 */
using System;
using System.Collections.Generic;

namespace Quariro.Agent.Core.Protocol
{
    /// <summary>
    /// ServerNow appears both here and inside View, and nothing here ties the two values together.
    /// </summary>
    public sealed record SessionViewMessage(long Seq, SessionView View, DateTimeOffset ServerNow);

    public sealed record SessionView(
        string Kind,
        DateTimeOffset StartedAt,
        DateTimeOffset? LockAt,
        IReadOnlyList<SessionViewDevice> Devices,
        IReadOnlyList<SessionViewItem> Items,
        SessionViewMore MoreItems,
        string Currency,
        DateTimeOffset ServerNow);

    public sealed record SessionViewDevice(
        string Name,
        string Type,
        DateTimeOffset StartedAt,
        DateTimeOffset? EndedAt,
        long RatePerHourMinor,
        bool Self);

    public sealed record SessionViewItem(string Name, int Quantity, long UnitPriceMinor);

    public sealed record SessionViewMore(int Count, long TotalMinor);
}
