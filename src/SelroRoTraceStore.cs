using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo;

/// <summary>
/// Spans map onto <see cref="ISelroRoEventStore"/> events whose cells always begin with
/// nine fields: ordinal 0 = TraceId, 1 = SpanId, 2 = ParentSpanId ("" for a root span), 3 = SpanName,
/// 4 = ServiceName, 5 = start and 6 = end time in unix nanoseconds, 7 = <see cref="SpanKind"/> and
/// 8 = <see cref="SpanStatus"/> as bytes, then any number of user attribute cells.
/// The event timestamp is the span start time. Inverted lookups use ordinals 0, 2 and 4.
/// </summary>
public sealed class SelroRoTraceStore : ISelroRoTraceStore
{
    /// <summary>
    /// Backing event store. Every span read and write goes through it; this class holds no span
    /// data of its own.
    /// </summary>
    private readonly ISelroRoEventStore _events;

    public SelroRoTraceStore(ISelroRoEventStore events)
    {
        ArgumentNullException.ThrowIfNull(events);

        _events = events;
    }

    /// <summary>
    /// Registers the underlying event table and wraps its id. A registration failure is passed
    /// through unchanged.
    /// </summary>
    public Result<TraceTableId> TryRegisterTraceTable(TraceTableSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);

        Result<EventTableId> inner = _events.TryRegisterEventTable(schema.EventSchema);

        if (!inner.IsSuccess(out EventTableId tableId, out IError? err))
        {
            return Result.Error<TraceTableId>(err!);
        }

        return Result.Success(TraceTableId.FromEventTableId(tableId));
    }

    /// <summary>
    /// Validates before mapping, so a rejected span never reaches the event store. The returned
    /// value is whatever the event store's append returns.
    /// </summary>
    public Result<ulong> TryAppendSpan(TraceTableId tableId, TraceSpanRecord span)
    {
        ArgumentNullException.ThrowIfNull(span);

        Result spanOk = ValidateSpan(span);

        if (spanOk.IsError(out IError? spanErr))
        {
            return Result.Error<ulong>(spanErr);
        }

        ImmutableArray<LorrovexCellValue> cells = MapCells(span);

        return _events.TryAppendEvent(tableId.AsEventTableId(), span.StartTimeUnixNanos, cells);
    }

    /// <summary>
    /// An empty batch succeeds without calling the event store.
    /// </summary>
    public Result TryAppendSpanBatch(TraceTableId tableId, ReadOnlySpan<TraceSpanRecord> spans)
    {
        if (spans.Length == 0)
        {
            return Result.Success();
        }

        (long TimestampUnixNanos, ImmutableArray<LorrovexCellValue> Cells)[] rows =
            new (long, ImmutableArray<LorrovexCellValue>)[spans.Length];

        // Every span is validated and mapped before the single batch append. The first invalid
        // span therefore fails the whole call and nothing from the batch is written here. A null
        // element throws rather than returning an error.
        for (var index = 0; index < spans.Length; index++)
        {
            TraceSpanRecord span = spans[index];

            if (span is null)
            {
                throw new ArgumentNullException(nameof(spans), $"Span at index {index} cannot be null.");
            }

            Result spanOk = ValidateSpan(span);

            if (spanOk.IsError(out IError? rowErr))
            {
                return Result.Error(rowErr);
            }

            // Each row's timestamp is the span start time, matching the single-span append.
            rows[index] = (span.StartTimeUnixNanos, MapCells(span));
        }

        return _events.TryAppendEventBatch(tableId.AsEventTableId(), rows);
    }

    /// <summary>
    /// Queries the spans belonging to a given trace-id.
    /// </summary>
    public Result<IReadOnlyList<TraceSpanRecord>> TryQuerySpansByTraceId(TraceTableId tableId, string traceId, int limit)
    {
        // A whitespace-only id is rejected here because Compact would trim it to "", which matches
        // no stored trace id.
        if (string.IsNullOrWhiteSpace(traceId))
        {
            return Result.Error<IReadOnlyList<TraceSpanRecord>>(TimeErrors.Argument("traceId must be non-empty."));
        }

        if (limit <= 0)
        {
            return Result.Error<IReadOnlyList<TraceSpanRecord>>(TimeErrors.Argument("Query limit must be > 0."));
        }

        EventTableId eventTableId = tableId.AsEventTableId();
        // Ordinal 0 is the TraceId cell. Compact applies the same trimming used when the cell was
        // written, so " abc " finds spans stored as "abc".
        Result<IReadOnlyList<WideEventRecord>> lookup = _events.TryLookupInverted(eventTableId, 0, Compact(traceId), limit);

        return MapLookup(lookup);
    }

    /// <summary>
    /// Time-range + exact service filter using the inverted index on the service-name field.
    /// Use this for “spans for service X in this window” — do not approximate with
    /// <see cref="ISelroRoEventStore.TryQueryEvents"/> (range-only) or an unbounded inverted lookup.
    /// </summary>
    public Result<IReadOnlyList<TraceSpanRecord>> TryQuerySpansByService(TraceTableId tableId, string serviceName, long fromInclusive, long toExclusive, int limit)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            return Result.Error<IReadOnlyList<TraceSpanRecord>>(TimeErrors.Argument("serviceName must be non-empty."));
        }

        if (limit <= 0)
        {
            return Result.Error<IReadOnlyList<TraceSpanRecord>>(TimeErrors.Argument("Query limit must be > 0."));
        }

        // An empty or inverted window returns no spans without touching the store. For example,
        // from 100 and to 100 gives an empty list rather than an error.
        if (fromInclusive >= toExclusive)
        {
            return Result.Success<IReadOnlyList<TraceSpanRecord>>(Array.Empty<TraceSpanRecord>());
        }

        EventTableId eventTableId = tableId.AsEventTableId();
        // Ordinal 4 is the ServiceName cell. The window is passed to the event store, which
        // restricts matches by event timestamp, that is, by span start time.
        Result<IReadOnlyList<WideEventRecord>> lookup = _events.TryLookupInvertedInTimeRange(
            eventTableId,
            4,
            Compact(serviceName),
            fromInclusive,
            toExclusive,
            limit);

        return MapLookup(lookup);
    }

    /// <summary>
    /// Returns the direct child spans of a given parent-span-id.
    /// To rebuild a complete hierarchy, iterate the returned children and call this method recursively
    /// on each child's <see cref="TraceSpanRecord.SpanId"/> until no more children are found.
    /// </summary>
    public Result<IReadOnlyList<TraceSpanRecord>> TryQueryChildSpans(TraceTableId tableId, string parentSpanId, int limit)
    {
        // Root spans store "" as their parent. Because blank input is rejected here, this method
        // cannot be used to list roots.
        if (string.IsNullOrWhiteSpace(parentSpanId))
        {
            return Result.Error<IReadOnlyList<TraceSpanRecord>>(TimeErrors.Argument("parentSpanId must be non-empty."));
        }

        if (limit <= 0)
        {
            return Result.Error<IReadOnlyList<TraceSpanRecord>>(TimeErrors.Argument("Query limit must be > 0."));
        }

        EventTableId eventTableId = tableId.AsEventTableId();
        // Ordinal 2 is the ParentSpanId cell. Trim gives the same key Compact produced on write.
        Result<IReadOnlyList<WideEventRecord>> lookup = _events.TryLookupInverted(eventTableId, 2, parentSpanId.Trim(), limit);

        return MapLookup(lookup);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins. ParentSpanId and Attributes are not
    /// checked, so a missing parent is allowed.
    /// </summary>
    private static Result ValidateSpan(TraceSpanRecord span)
    {
        if (string.IsNullOrWhiteSpace(span.TraceId))
        {
            return Result.Error(TimeErrors.Argument("TraceId must be non-empty."));
        }

        if (string.IsNullOrWhiteSpace(span.SpanId))
        {
            return Result.Error(TimeErrors.Argument("SpanId must be non-empty."));
        }

        if (string.IsNullOrWhiteSpace(span.SpanName))
        {
            return Result.Error(TimeErrors.Argument("SpanName must be non-empty."));
        }

        if (string.IsNullOrWhiteSpace(span.ServiceName))
        {
            return Result.Error(TimeErrors.Argument("ServiceName must be non-empty."));
        }

        // Equal start and end times pass, so a zero-length span is valid.
        if (span.EndTimeUnixNanos < span.StartTimeUnixNanos)
        {
            return Result.Error(TimeErrors.Argument("EndTimeUnixNanos must be >= StartTimeUnixNanos."));
        }

        // Only kind values 0 to 5 and status values 0 to 2 are accepted. Each is stored as one
        // byte, so the bound keeps the cast to byte lossless.
        if (span.Kind > SpanKind.Consumer)
        {
            return Result.Error(TimeErrors.Argument( $"Unknown SpanKind value {(byte)span.Kind}."));
        }

        if (span.Status > SpanStatus.Error)
        {
            return Result.Error(TimeErrors.Argument( $"Unknown SpanStatus value {(byte)span.Status}."));
        }

        return Result.Success();
    }

    private static ImmutableArray<LorrovexCellValue> MapCells(TraceSpanRecord span)
    {
        // A default ImmutableArray would throw on use, so it is normalised to Empty first.
        ImmutableArray<LorrovexCellValue> attributes = span.Attributes.IsDefaultOrEmpty
            ? ImmutableArray<LorrovexCellValue>.Empty
            : span.Attributes;

        string traceIdText = Compact(span.TraceId);
        string spanIdText = Compact(span.SpanId);
        string spanNameText = Compact(span.SpanName);
        string serviceNameText = Compact(span.ServiceName);
        // A null or empty parent is stored as "", which MapSpanFast turns back into null. A
        // whitespace-only parent is trimmed to "" by Compact and so also reads back as null.
        string parentSpanIdText = span.ParentSpanId is null || span.ParentSpanId.Length == 0
            ? string.Empty
            : Compact(span.ParentSpanId);

        if (attributes.IsEmpty)
        {
            // Direct layout in storage order; skips the builder and its AddRange copy
            // while producing the same cells.
            return ImmutableArray.Create(
                LorrovexCellValue.Utf8String(traceIdText),
                LorrovexCellValue.Utf8String(spanIdText),
                LorrovexCellValue.Utf8String(parentSpanIdText),
                LorrovexCellValue.Utf8String(spanNameText),
                LorrovexCellValue.Utf8String(serviceNameText),
                LorrovexCellValue.Int64(span.StartTimeUnixNanos),
                LorrovexCellValue.Int64(span.EndTimeUnixNanos),
                LorrovexCellValue.Byte((byte)span.Kind),
                LorrovexCellValue.Byte((byte)span.Status));
        }

        // Fixed positional layout of the first 9 cells; attributes always follow.
        ImmutableArray<LorrovexCellValue>.Builder builder =
            ImmutableArray.CreateBuilder<LorrovexCellValue>(9 + attributes.Length);

        builder.Add(LorrovexCellValue.Utf8String(traceIdText));
        builder.Add(LorrovexCellValue.Utf8String(spanIdText));
        builder.Add(LorrovexCellValue.Utf8String(parentSpanIdText));
        builder.Add(LorrovexCellValue.Utf8String(spanNameText));
        builder.Add(LorrovexCellValue.Utf8String(serviceNameText));
        builder.Add(LorrovexCellValue.Int64(span.StartTimeUnixNanos));
        builder.Add(LorrovexCellValue.Int64(span.EndTimeUnixNanos));
        builder.Add(LorrovexCellValue.Byte((byte)span.Kind));
        builder.Add(LorrovexCellValue.Byte((byte)span.Status));
        // Attributes keep their order after the nine fixed cells. Readers treat everything from
        // index 9 onward as attributes.
        builder.AddRange(attributes);

        return builder.ToImmutable();
    }

    /// <summary>
    /// Rebuilds the caller-facing <see cref="TraceSpanRecord"/> values from the storage layout produced
    /// by <see cref="MapCells"/> (9 leading fields, then any attributes).
    /// </summary>
    private static Result<IReadOnlyList<TraceSpanRecord>> MapLookup(Result<IReadOnlyList<WideEventRecord>> lookup)
    {
        // A store error is returned as-is. Records are only read on success.
        if (!lookup.IsSuccess(out IReadOnlyList<WideEventRecord>? records, out IError? err))
        {
            return Result.Error<IReadOnlyList<TraceSpanRecord>>(err!);
        }

        int count = records!.Count;
        if (count == 0)
        {
            return Result.Success<IReadOnlyList<TraceSpanRecord>>(Array.Empty<TraceSpanRecord>());
        }

        TraceSpanRecord[] mapped = new TraceSpanRecord[count];
        try
        {
            for (int i = 0; i < count; i++)
            {
                WideEventRecord record = records[i];
                ImmutableArray<LorrovexCellValue> cells = record.Cells;
                // The length check runs before MapSpanFast, which indexes cells 0 to 8 directly. A
                // short row yields a format error instead of an index exception.
                if (cells.Length < 9)
                {
                    return Result.Error<IReadOnlyList<TraceSpanRecord>>(TimeErrors.Format("Event row is too short for a trace span layout."));
                }

                // Cell-type mismatches inside MapSpanFast surface as one of the caught exception
                // types. The whole lookup then fails; partial results are never returned.
                mapped[i] = MapSpanFast(record);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
            or InvalidCastException or IndexOutOfRangeException)
        {
            return Result.Error<IReadOnlyList<TraceSpanRecord>>(
                TimeErrors.Format($"Failed to decode span cells: {ex.Message}"));
        }

        return Result.Success<IReadOnlyList<TraceSpanRecord>>(mapped);
    }

    /// <summary>
    /// Cell-to-record projection that walks the storage cell array once; the fixed-layout
    /// indices match those documented at the top of this class file.
    /// </summary>
    private static TraceSpanRecord MapSpanFast(WideEventRecord record)
    {
        ImmutableArray<LorrovexCellValue> cells = record.Cells;

        ImmutableArray<LorrovexCellValue> attributes;
        if (cells.Length == 9)
        {
            attributes = ImmutableArray<LorrovexCellValue>.Empty;
        }
        else
        {
            // MoveToImmutable needs the count to equal the capacity. Capacity is cells.Length - 9,
            // so a 12-cell row gives exactly 3 attributes.
            ImmutableArray<LorrovexCellValue>.Builder builder = ImmutableArray.CreateBuilder<LorrovexCellValue>(cells.Length - 9);
            for (int i = 9; i < cells.Length; i++)
            {
                builder.Add(cells[i]);
            }

            attributes = builder.MoveToImmutable();
        }

        string parentSpanIdString = cells[2].GetUtf8String();

        return new TraceSpanRecord(
            TraceId: cells[0].GetUtf8String(),
            SpanId: cells[1].GetUtf8String(),
            ParentSpanId: parentSpanIdString.Length == 0 ? null : parentSpanIdString,
            SpanName: cells[3].GetUtf8String(),
            ServiceName: cells[4].GetUtf8String(),
            StartTimeUnixNanos: cells[5].GetInt64(),
            EndTimeUnixNanos: cells[6].GetInt64(),
            Kind: (SpanKind)cells[7].GetByte(),
            Status: (SpanStatus)cells[8].GetByte(),
            Attributes: attributes);
    }

    /// <summary>
    /// Avoids a Trim allocation when the value already has non-whitespace boundaries
    /// (the common case for hex trace/span ids). Falls back to a single Trim when leading or
    /// trailing whitespace is present so differently padded inputs still produce equal
    /// inverted-index keys.
    /// </summary>
    private static string Compact(string value)
    {
        // A null value throws on Length. Callers reach this only with values already checked
        // non-blank, apart from the ParentSpanId path, which guards null itself.
        if (value.Length == 0)
        {
            return value;
        }

        if (!char.IsWhiteSpace(value[0]) && !char.IsWhiteSpace(value[^1]))
        {
            return value;
        }

        return value.Trim();
    }
}
