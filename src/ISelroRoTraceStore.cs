/*
 * Defines the span-store contract: registering a trace table, appending single spans or batches,
 * and looking spans up by trace id, by service within a time window, or by parent span id. Each
 * lookup takes a result limit, and every failure is reported as a Result.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo;

public interface ISelroRoTraceStore
{
    Result<TraceTableId> TryRegisterTraceTable(TraceTableSchema schema);

    Result<ulong> TryAppendSpan(TraceTableId tableId, TraceSpanRecord span);

    Result TryAppendSpanBatch(TraceTableId tableId, ReadOnlySpan<TraceSpanRecord> spans);

    Result<IReadOnlyList<TraceSpanRecord>> TryQuerySpansByTraceId(TraceTableId tableId, string traceId, int limit);

    /// <summary>
    /// The window is half-open, from fromInclusive up to but excluding toExclusive.
    /// </summary>
    Result<IReadOnlyList<TraceSpanRecord>> TryQuerySpansByService(TraceTableId tableId, string serviceName, long fromInclusive, long toExclusive, int limit);

    Result<IReadOnlyList<TraceSpanRecord>> TryQueryChildSpans(TraceTableId tableId, string parentSpanId, int limit);
}
