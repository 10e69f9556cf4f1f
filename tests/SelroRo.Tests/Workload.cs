/*
 * Fill writes one of each kind of data through every write call, and Answers reads all of it back
 * as one newline-joined string, so two database states compare with a single string equality.
 * Answers finds its ids by registering the same keys and schemas again, so registration must
 * return the existing id for a known key, and it runs after Fill on the same database or a
 * reopened one.
 */
using static SelroRo.Tests.Check;

namespace SelroRo.Tests;

/// <summary>One of each write a caller makes, and every read, as text to compare across reopen and restore.</summary>
internal static class Workload
{
    public static void Fill(SelroRoLiveDatabase db)
    {
        SeriesId cpu = db.TryRegisterSeries(new SeriesKey("cpu", [new("host", "a")])).Ok();
        SeriesId mem = db.TryRegisterSeries(new SeriesKey("mem")).Ok();
        db.TryAppend(cpu, 10, 1.5).Ok();
        // Two samples share timestamp 40, so the answers show how duplicate timestamps are kept.
        db.TryAppendBatch(cpu, [new(20, 2.5), new(30, 3.5), new(40, 4.5), new(40, 5.5)]).Ok();
        db.TryAppend(mem, 15, 7).Ok();
        Assert.Equal(1, db.TryDeleteRange(cpu, 20, 30).Ok());
        EventTableId logs = db.TryRegisterEventTable(Logs).Ok();
        db.TryAppendEvent(logs, 5, Cells("a", 500, "disk full on a")).Ok();
        // Events land at 5, 25 and 35; the messages at 5 and 35 both mention disk for the
        // full-text search in Answers.
        db.TryAppendEventBatch(logs, [(25, Cells("b", 200, "ok")), (35, Cells("a", 404, "Disk not found, disk"))]).Ok();
        Assert.Equal(1, db.TryApplyRetention(5).Ok());
        TraceTableId spans = db.Traces.TryRegisterTraceTable(Spans).Ok();
        // Trace t1 has root s1 and its child s2 at 110; t2 has a single root s3 at 300.
        db.Traces.TryAppendSpan(spans, Span("t1", "s1", null, "api", 100)).Ok();
        db.Traces.TryAppendSpanBatch(spans, [Span("t1", "s2", "s1", "db", 110), Span("t2", "s3", null, "api", 300)]).Ok();
    }

    public static string Answers(SelroRoLiveDatabase db)
    {
        SeriesId cpu = db.TryRegisterSeries(new SeriesKey("cpu", [new("host", "a")])).Ok();
        EventTableId logs = db.TryRegisterEventTable(Logs).Ok();
        TraceTableId spans = db.Traces.TryRegisterTraceTable(Spans).Ok();
        TimeDoctorReport doctor = db.TryDoctor().Ok();
        // Column 0 is host and column 2 is message; the service query's 0..200 range takes the api
        // span at 100 but not the one at 300, and the child query on s1 gives s2.
        return string.Join("\n",
            string.Join(" ", db.TryQueryRange(cpu, 0, 100, 10).Ok()),
            db.TryLast(cpu).Ok(),
            string.Join(" ", db.TryQueryEvents(logs, 0, 100, 10).Ok().Select(Show)),
            string.Join(" ", db.TryLookupInverted(logs, 0, "a", 10).Ok().Select(Show)),
            string.Join(" ", db.TryLookupInvertedInTimeRange(logs, 0, "b", 20, 30, 10).Ok().Select(Show)),
            string.Join(" ", db.TrySearchFullText(logs, 2, "disk", 10).Ok().Select(h => h.Score + ":" + Show(h.Event))),
            string.Join(" ", db.TryListSeries().Ok().Select(s => s.Id.Value + "=" + s.Key)),
            string.Join(" ", db.TryGetCardinality().Ok().TopMetrics),
            string.Join(" ", db.Traces.TryQuerySpansByTraceId(spans, "t1", 10).Ok().Select(Show)),
            string.Join(" ", db.Traces.TryQuerySpansByService(spans, "api", 0, 200, 10).Ok().Select(Show)),
            string.Join(" ", db.Traces.TryQueryChildSpans(spans, "s1", 10).Ok().Select(Show)),
            $"{doctor.RegisteredSeriesCount} {doctor.SampleCount} {doctor.EventTableCount} {doctor.EventCount}");
    }
}
