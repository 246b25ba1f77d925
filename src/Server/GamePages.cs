using System;
using System.Collections.Generic;
using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>
/// The browser page cache: at scale every “Refresh” asking for page 0
/// would re-read and re-sort the whole list and re-encode its reply, which is
/// the last per-request work that still grows with the fleet — here it happens
/// at most once per second, and only after a change.
/// </summary>
public sealed class GamePages
{
    /// <summary>A served page lags a change by at most this much — alive
    /// fields only need to be roughly current.</summary>
    public const double MaxAgeSeconds = 1;
    /// <summary>
    /// Keyed by cursor; only multiples of 32 are stored.
    /// </summary>
    private readonly Dictionary<ushort, CachedPage> cache = new();
    /// <summary>
    /// Pages record the version they were built at; Invalidate only bumps it, so nothing is rebuilt
    /// until asked.
    /// </summary>
    private int version;

    /// <summary>The list changed: every page must be rebuilt on its next ask.</summary>
    public void Invalidate() => version++;

    /// <summary>
    /// The packet for one cursor. <paramref name="rows"/> is asked only when a
    /// new page has to be built.
    /// </summary>
    public byte[] Page(ushort cursor, Func<IReadOnlyList<RoomSummary>> rows, double now)
    {
        if (cursor % 32 != 0)
            return Build(cursor, rows()); // the protocol serves 32-room strides; this is defence
        if (cache.TryGetValue(cursor, out var page)
            && (page.Version == version || now - page.BuiltAt < MaxAgeSeconds))
            return page.Bytes;
        var all = rows();
        page = new CachedPage { Bytes = Build(cursor, all), Version = version, BuiltAt = now };
        // Keeps cursors past the end from filling the cache with identical empty pages.
        if (cursor < all.Count || cursor == 0) // cursors past the end all answer the same way: no entry
            cache[cursor] = page;
        return page.Bytes;
    }

    private static byte[] Build(ushort cursor, IReadOnlyList<RoomSummary> all)
    {
        // Rows beyond 65535 are never reachable, since cursors are 16-bit.
        var total = Math.Min(all.Count, ushort.MaxValue);
        // Clamped at 0 for a cursor past the end, which yields an empty page.
        var count = Math.Max(0, Math.Min(32, total - cursor));
        var rooms = new RoomSummary[count];
        for (var i = 0; i < count; i++)
            rooms[i] = all[cursor + i];
        var next = cursor + count;
        return MessageCodec.Encode(new GameList
        {
            Cursor = cursor,
            NextCursor = (ushort)(next < total ? next : 0),
            Total = (ushort)total,
            Rooms = rooms,
        });
    }

    private sealed class CachedPage
    {
        public byte[] Bytes = null!;
        public int Version;
        public double BuiltAt;
    }
}
