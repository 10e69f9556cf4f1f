/*
 * Shared helpers: TempDb gives each test its own folder and database path and lists the segment
 * files beside it, and Check turns Result values into assertions and builds and prints the event
 * and span records that Workload writes. The Show overloads render records as text so whole query
 * results can be compared as strings.
 */
using System.Collections.Immutable;
using LorrovexWire;
using Robotico.Result;

namespace SelroRo.Tests;

/// <summary>A database path in a fresh temporary folder, removed after the test.</summary>
internal sealed class TempDb : IDisposable
{
    /// <summary>
    /// Created when the TempDb is constructed, with a random name under the system temp folder.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("selroro-").FullName;

    public string Path => System.IO.Path.Combine(Dir, "db.mtim");

    public SelroRoLiveDatabase Create(SelroRoCreateLiveOptions? options = null) =>
        SelroRoLiveDatabaseFactory.TryCreateLive(options ?? new SelroRoCreateLiveOptions(Path)).Ok();

    public SelroRoLiveDatabase Open(SelroRoOpenLiveOptions? options = null) =>
        SelroRoLiveDatabaseFactory.TryOpenLive(options ?? new SelroRoOpenLiveOptions(Path)).Ok();

    /// <summary>
    /// Matches segment and granule files of db.mtim in the top-level folder only, returned as full
    /// paths.
    /// </summary>
    public string[] SegmentFiles() => Directory.GetFiles(Dir, "db.mtim.seg-*");

    /// <summary>
    /// Removes the folder and everything in it; tests declare TempDb before their databases, so
    /// using disposes it after them.
    /// </summary>
    public void Dispose() => Directory.Delete(Dir, recursive: true);
}

internal static class Check
{
    public static T Ok<T>(this Result<T> result)
    {
        // The error's message becomes the assertion text, so a failed step says why.
        Assert.True(result.IsSuccess(out T? value, out var err), err?.Message);
        return value!;
    }

    public static void Ok(this Result result) => Assert.False(result.IsError(out var err), err?.Message);

    /// <summary>
    /// A success yields null, which IsType rejects; otherwise the error must be exactly a
    /// TimeError, and its kind is returned for the caller to compare.
    /// </summary>
    public static TimeErrorKind Fails<T>(this Result<T> result) =>
        Assert.IsType<TimeError>(result.IsError(out var err) ? err : null).Kind;

    public static TimeErrorKind Fails(this Result result) =>
        Assert.IsType<TimeError>(result.IsError(out var err) ? err : null).Kind;

    /// <summary>
    /// Cells follow the order of the Logs columns: host, code, message.
    /// </summary>
    public static ImmutableArray<LorrovexCellValue> Cells(string host, long code, string message) =>
        [LorrovexCellValue.Utf8String(host), LorrovexCellValue.Int64(code), LorrovexCellValue.Utf8String(message)];

    public static readonly EventTableSchema Logs = new("logs",
    [
        new("host", LorrovexCellKind.Utf8String),
        new("code", LorrovexCellKind.Int64),
        new("message", LorrovexCellKind.Utf8String),
    ]);

    public static string Show(WideEventRecord e) =>
        $"{e.EventId}@{e.TimestampUnixNanos}:" + string.Join("|", e.Cells.Select(Show));

    /// <summary>
    /// Kinds other than string and Int64 are printed through GetByte.
    /// </summary>
    public static string Show(LorrovexCellValue c) => c.Kind switch
    {
        LorrovexCellKind.Utf8String => c.GetUtf8String(),
        LorrovexCellKind.Int64 => c.GetInt64().ToString(),
        _ => c.GetByte().ToString(),
    };

    public static string Show(TraceSpanRecord s) =>
        $"{s.TraceId}/{s.SpanId}/{s.ParentSpanId}/{s.SpanName}/{s.ServiceName}/{s.StartTimeUnixNanos}-{s.EndTimeUnixNanos}/{s.Kind}/{s.Status}/" +
        string.Join("|", s.Attributes.Select(Show));

    /// <summary>
    /// Each span is named op- plus its id, lasts 5 nanoseconds, and carries one attribute matching
    /// the single method field of Spans.
    /// </summary>
    public static TraceSpanRecord Span(string trace, string span, string? parent, string service, long start) =>
        new(trace, span, parent, "op-" + span, service, start, start + 5, SpanKind.Server, SpanStatus.Ok,
            [LorrovexCellValue.Utf8String("GET")]);

    /// <summary>
    /// Builds a new schema on each call, unlike Logs, which is one shared instance.
    /// </summary>
    public static TraceTableSchema Spans => new("spans", [new EventFieldSchema("method", LorrovexCellKind.Utf8String)]);
}
