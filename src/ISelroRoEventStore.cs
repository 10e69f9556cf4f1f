using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using LorrovexWire;
using Robotico.Result;

namespace SelroRo;

public interface ISelroRoEventStore
{
    Result<EventTableId> TryRegisterEventTable(EventTableSchema schema);

    Result<ulong> TryAppendEvent(EventTableId tableId, long timestampUnixNanos, ImmutableArray<LorrovexCellValue> cells);

    Result TryAppendEventBatch(
        EventTableId tableId,
        ReadOnlySpan<(long TimestampUnixNanos, ImmutableArray<LorrovexCellValue> Cells)> rows);

    Result<IReadOnlyList<WideEventRecord>> TryQueryEvents(EventTableId tableId, long fromInclusive, long toExclusive, int limit);

    /// <summary>
    /// fieldOrdinal indexes the event's cells. The match is exact and not time-bounded, so callers
    /// needing a window use TryLookupInvertedInTimeRange.
    /// </summary>
    Result<IReadOnlyList<WideEventRecord>> TryLookupInverted(EventTableId tableId, ushort fieldOrdinal, string exactValue, int limit);

    /// <summary>
    /// Exact-match lookup on a field, restricted to events whose mapped timestamp falls in
    /// [<paramref name="fromInclusive"/>, <paramref name="toExclusive"/>). Same semantic used by
    /// <see cref="SelroRoTraceStore.TryQuerySpansByService"/>: a range-pruned dashboard must
    /// not fall back to <see cref="TryLookupInverted"/> alone, which would ignore the window.
    /// </summary>
    Result<IReadOnlyList<WideEventRecord>> TryLookupInvertedInTimeRange(
        EventTableId tableId,
        ushort fieldOrdinal,
        string exactValue,
        long fromInclusive,
        long toExclusive,
        int limit);

    Result<IReadOnlyList<EventSearchHit>> TrySearchFullText(EventTableId tableId, ushort fieldOrdinal, string query, int limit);
}
