// Quickstart: one database through SelroRoLiveDatabaseFactory, as a caller would use it.
// Usage: dotnet run --project examples/Quickstart -- [folder]   (a new temporary folder when omitted)
using LorrovexWire;
using Robotico.Result;
using SelroRo;

// The first argument names the folder. Without one, a new uniquely named temporary folder is made.
string folder = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("selroro-quickstart-").FullName;
// CreateDirectory does nothing for a folder that exists, and it creates a given folder that does
// not exist yet.
Directory.CreateDirectory(folder);
string path = Path.Combine(folder, "metrics.mtim");
Console.WriteLine($"Database: {path}");

// The using block disposes the live database before the restore below reads the backup.
using (SelroRoLiveDatabase db = Ok(SelroRoLiveDatabaseFactory.TryCreateLive(new SelroRoCreateLiveOptions(path))))
{
    SeriesId cpu = Ok(db.TryRegisterSeries(new SeriesKey("cpu", [new("host", "web-1")])));
    SeriesId mem = Ok(db.TryRegisterSeries(new SeriesKey("mem", [new("host", "web-1")])));
    // The arguments are series, timestamp and value. Cpu ends up with samples at 1000, 2000 and
    // 3000.
    Done(db.TryAppend(cpu, 1_000, 0.25));
    Done(db.TryAppendBatch(cpu, [new(2_000, 0.5), new(3_000, 0.75)]));
    Done(db.TryAppend(mem, 1_000, 512));
    // The label reads the range as half-open, so the samples at 1000 and 2000 fall inside it and
    // the one at 3000 does not. The last argument is a result limit.
    Console.WriteLine("cpu in [0, 2500): " + string.Join(", ", Ok(db.TryQueryRange(cpu, 0, 2_500, 100))));
    Console.WriteLine("cpu last: " + Ok(db.TryLast(cpu)));

    EventTableId logs = Ok(db.TryRegisterEventTable(new EventTableSchema("logs",
        [new("level", LorrovexCellKind.Utf8String), new("message", LorrovexCellKind.Utf8String)])));
    // The appended result is discarded, but Ok still throws if the append failed.
    Ok(db.TryAppendEvent(logs, 1_500, [LorrovexCellValue.Utf8String("error"), LorrovexCellValue.Utf8String("disk full on web-1")]));
    Ok(db.TryAppendEvent(logs, 2_500, [LorrovexCellValue.Utf8String("info"), LorrovexCellValue.Utf8String("disk cleaned")]));
    // Field index 0 is "level" in the schema above, so this looks up events whose level is
    // "error".
    Console.WriteLine("events level=error: " + Ok(db.TryLookupInverted(logs, 0, "error", 10)).Count);
    Console.WriteLine("events level=info in [2000, 3000): " + Ok(db.TryLookupInvertedInTimeRange(logs, 0, "info", 2_000, 3_000, 10)).Count);
    // Field index 1 is "message". Each hit carries the matched event and a score.
    Console.WriteLine("full text 'disk': " + string.Join(", ",
        Ok(db.TrySearchFullText(logs, 1, "disk", 10)).Select(h => $"#{h.Event.EventId} score {h.Score}")));

    TraceTableId spans = Ok(db.Traces.TryRegisterTraceTable(new TraceTableSchema("spans", [])));
    Ok(db.Traces.TryAppendSpan(spans, new TraceSpanRecord("trace-1", "a", null, "GET /", "web", 1_000, 1_900, SpanKind.Server, SpanStatus.Ok, [])));
    Ok(db.Traces.TryAppendSpan(spans, new TraceSpanRecord("trace-1", "b", "a", "SELECT", "db", 1_100, 1_800, SpanKind.Client, SpanStatus.Ok, [])));
    Console.WriteLine("spans of trace-1: " + string.Join(", ", Ok(db.Traces.TryQuerySpansByTraceId(spans, "trace-1", 10)).Select(s => s.SpanName)));
    Console.WriteLine("web spans in [0, 5000): " + Ok(db.Traces.TryQuerySpansByService(spans, "web", 0, 5_000, 10)).Count);
    Console.WriteLine("children of a: " + string.Join(", ", Ok(db.Traces.TryQueryChildSpans(spans, "a", 10)).Select(s => s.SpanName)));

    Done(db.TryCheckpoint());
    TimeBackupManifest manifest = Ok(db.TryBackup(Path.Combine(folder, "backup")));
    Console.WriteLine($"Backup: primary CRC {manifest.PrimaryCrc32:x8}, WAL CRC {manifest.WalCrc32:x8}");
}

string restoredPath = Path.Combine(folder, "restored.mtim");
// The restore reads the backup folder and writes a new database at restoredPath.
using (SelroRoLiveDatabase restored = Ok(SelroRoLiveDatabaseFactory.TryRestoreLive(
           new SelroRoRestoreLiveOptions(Path.Combine(folder, "backup"), restoredPath))))
{
    Console.WriteLine("Restored doctor report: " + Ok(restored.TryDoctor()));
}

// Turns a failed Result into an exception, so the example stops at the first failing call.
static T Ok<T>(Result<T> result) =>
    result.IsSuccess(out T? value, out var err) ? value : throw new InvalidOperationException(err!.Message);

// Does the same as Ok for results that carry no value.
static void Done(Result result)
{
    if (result.IsError(out var err))
    {
        throw new InvalidOperationException(err.Message);
    }
}
