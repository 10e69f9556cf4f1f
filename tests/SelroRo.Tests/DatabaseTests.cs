/*
 * These xUnit tests drive SelroRoLiveDatabase through a temporary database (TempDb). They use the
 * Check helpers Ok and Fails, and the Workload helper to fill a database and render its answers.
 * Each test covers one area — lifecycle, series, samples, deletes and retention, cardinality and
 * doctor, reopen, backup, events and traces — and asserts both the results and the error kinds
 * returned for bad input.
 */
using System.Collections.Immutable;
using LorrovexWire;
using Robotico.Result;
using SelroRo.Backup;
using static SelroRo.Tests.Check;

namespace SelroRo.Tests;

public class DatabaseTests
{
    [Fact]
    public void CreateRefusesAnExistingPrimaryAndOpenNeedsOne()
    {
        using TempDb t = new();
        // Opening before anything has been created reports NotFound.
        Assert.Equal(TimeErrorKind.NotFound, SelroRoLiveDatabaseFactory.TryOpenLive(new SelroRoOpenLiveOptions(t.Path)).Fails());
        SelroRoLiveDatabase db = t.Create();
        db.Dispose();
        // A second Dispose does not throw, but any later operation throws ObjectDisposedException.
        db.Dispose();
        Assert.Throws<ObjectDisposedException>(() => db.TryCheckpoint());
        Assert.Equal(TimeErrorKind.FileExists, SelroRoLiveDatabaseFactory.TryCreateLive(new SelroRoCreateLiveOptions(t.Path)).Fails());
        t.Open().Dispose();

        // Dispose waits for an operation that holds the lock: here a checkpoint held in its flush.
        using ManualResetEventSlim flushing = new(), release = new();
        // DurableFlush is replaced so the checkpoint signals when it reaches its flush and then
        // blocks until release is set.
        SelroRoLiveDatabase busy = t.Open(new SelroRoOpenLiveOptions(t.Path)
        {
            DurableFlush = _ => { flushing.Set(); release.Wait(); return Result.Success(); },
        });
        busy.TryAppend(busy.TryRegisterSeries(new SeriesKey("cpu")).Ok(), 1, 1).Ok();
        // LongRunning gives each task its own thread, so the blocked checkpoint and the waiting
        // Dispose do not depend on thread-pool threads.
        Task<Result> checkpoint = Task.Factory.StartNew(busy.TryCheckpoint, TaskCreationOptions.LongRunning);
        flushing.Wait();
        Task disposing = Task.Factory.StartNew(busy.Dispose, TaskCreationOptions.LongRunning);
        // Dispose must not finish while the checkpoint is still held in its flush.
        Assert.False(disposing.Wait(200));
        release.Set();
        // Once released, the checkpoint succeeds and Dispose then completes.
        checkpoint.Result.Ok();
        disposing.Wait();
    }

    /// <summary>
    /// With a limit of one series, the same key with its tags in another order returns the existing
    /// id and uses no extra slot, while a new key fails with Cardinality.
    /// </summary>
    [Fact]
    public void RegisterGivesOneIdPerKeyAndEnforcesTheSeriesLimit()
    {
        using TempDb t = new();
        using SelroRoLiveDatabase db = t.Create(new SelroRoCreateLiveOptions(t.Path) { MaxActiveSeries = 1 });
        SeriesId id = db.TryRegisterSeries(new SeriesKey("cpu", [new("host", "a"), new("dc", "x")])).Ok();
        Assert.Equal(id, db.TryRegisterSeries(new SeriesKey("cpu", [new("dc", "x"), new("host", "a")])).Ok());
        Assert.Equal(TimeErrorKind.Cardinality, db.TryRegisterSeries(new SeriesKey("cpu", [new("host", "b")])).Fails());
    }

    [Fact]
    public void AppendQueryAndLast()
    {
        using TempDb t = new();
        using SelroRoLiveDatabase db = t.Create();
        SeriesId id = db.TryRegisterSeries(new SeriesKey("cpu")).Ok();
        db.TryAppend(id, 30, 3).Ok();
        // Two rows at timestamp 20 with different values are both kept.
        db.TryAppendBatch(id, [new(10, 1), new(20, 2), new(20, 2.5)]).Ok();
        // The end is exclusive, so the row at 30 is left out. Rows with equal timestamps keep
        // their insertion order (2, then 2.5).
        Assert.Equal([new(10, 1), new(20, 2), new(20, 2.5)], db.TryQueryRange(id, 10, 30, 10).Ok());
        // A limit of 1 returns only the earliest row.
        Assert.Equal([new SamplePoint(10, 1)], db.TryQueryRange(id, 0, 100, 1).Ok());
        // TryLast gives the row with the latest timestamp, even though it was appended first.
        Assert.Equal(new SamplePoint(30, 3), db.TryLast(id).Ok());

        // Appending exact duplicates, with the same timestamp and value, adds nothing to the WAL.
        // The row count stays at 4: 30, 10, 20 and 20.
        long walBytes = new FileInfo(t.Path + ".wal").Length;
        db.TryAppend(id, 30, 3).Ok();
        db.TryAppendBatch(id, [new(10, 1), new(30, 3)]).Ok();
        Assert.Equal(walBytes, new FileInfo(t.Path + ".wal").Length);
        Assert.Equal(4, db.TryQueryRange(id, 0, 100, 10).Ok().Count);

        Assert.Equal(TimeErrorKind.Argument, db.TryAppend(id, 40, double.NaN).Fails());
        Assert.Equal(TimeErrorKind.Argument, db.TryAppendBatch(id, [new(50, 1), new(60, double.PositiveInfinity)]).Fails());
        Assert.Equal(TimeErrorKind.NotFound, db.TryAppend(new SeriesId(99), 1, 1).Fails());
        // A limit of 0 is an Argument error.
        Assert.Equal(TimeErrorKind.Argument, db.TryQueryRange(id, 0, 100, 0).Fails());
        // An empty range returns no rows rather than an error, unlike TryDeleteRange(5, 5) below.
        Assert.Empty(db.TryQueryRange(id, 100, 100, 10).Ok());
        // A series with no rows gives null.
        Assert.Null(db.TryLast(db.TryRegisterSeries(new SeriesKey("empty")).Ok()).Ok());

        // Range ends between rows and on runs of equal timestamps, over sealed and active rows alike.
        db.TryCheckpoint().Ok();
        db.TryAppendBatch(id, [new(20, 4), new(25, 5), new(40, 6)]).Ok();
        // The range [20, 26) merges the sealed rows at 20 with the active rows at 20 and 25, in
        // timestamp order.
        Assert.Equal([new(20, 2), new(20, 2.5), new(20, 4), new(25, 5)], db.TryQueryRange(id, 20, 26, 10).Ok());
        // [5, 20) leaves out every row at 20.
        Assert.Equal([new SamplePoint(10, 1)], db.TryQueryRange(id, 5, 20, 10).Ok());
        // [21, 39) gives 25 (active) and 30 (sealed). The row at 40 lies beyond the end.
        Assert.Equal([new(25, 5), new(30, 3)], db.TryQueryRange(id, 21, 39, 10).Ok());
    }

    [Fact]
    public void DeleteRangeAndRetentionReachActiveAndSealedRows()
    {
        using TempDb t = new();
        using SelroRoLiveDatabase db = t.Create();
        SeriesId id = db.TryRegisterSeries(new SeriesKey("cpu")).Ok();
        EventTableId logs = db.TryRegisterEventTable(Logs).Ok();
        db.TryAppendBatch(id, [new(10, 1), new(20, 2), new(30, 3)]).Ok();
        db.TryAppendEvent(logs, 20, Cells("a", 1, "x")).Ok();
        db.TryCheckpoint().Ok();
        db.TryAppendBatch(id, [new(15, 1.5), new(40, 4)]).Ok();
        db.TryAppendEvent(logs, 25, Cells("a", 2, "y")).Ok();

        // [12, 25) removes 15 (active) and 20 (sealed). Repeating the call removes nothing.
        Assert.Equal(2, db.TryDeleteRange(id, 12, 25).Ok());
        Assert.Equal(0, db.TryDeleteRange(id, 12, 25).Ok());
        Assert.Equal(TimeErrorKind.Argument, db.TryDeleteRange(id, 5, 5).Fails());
        // The count of 2 is the sample at 10 plus the event at 20. Rows at the cutoff are removed,
        // and the event at 25 stays.
        Assert.Equal(2L, db.TryApplyRetention(20).Ok());
        Assert.Equal(0L, db.TryApplyRetention(20).Ok());
        Assert.Equal([new(30, 3), new(40, 4)], db.TryQueryRange(id, 0, 100, 10).Ok());
        Assert.Equal([25L], db.TryQueryEvents(logs, 0, 100, 10).Ok().Select(e => e.TimestampUnixNanos));

        db.TryCheckpoint().Ok();
        // Retention after a checkpoint removes the sealed row at 30. After the next checkpoint
        // only 40 remains.
        db.TryApplyRetention(35).Ok();
        db.TryCheckpoint().Ok();
        Assert.Equal([new SamplePoint(40, 4)], db.TryQueryRange(id, 0, 100, 10).Ok());
        Assert.Single(t.SegmentFiles(), f => !f.Contains(".g"));
    }

    [Fact]
    public void CardinalityDoctorAndListing()
    {
        using TempDb t = new();
        using SelroRoLiveDatabase db = t.Create(new SelroRoCreateLiveOptions(t.Path) { MaxActiveSeries = 10 });
        // Fill plus one more cpu series gives three series: two cpu and one mem.
        Workload.Fill(db);
        db.TryRegisterSeries(new SeriesKey("cpu", [new("host", "b")])).Ok();
        db.TryCheckpoint().Ok();
        // Appending after the checkpoint leaves one active row beside the sealed ones.
        db.TryAppend(new SeriesId(2), 16, 8).Ok();

        // An argument of 1 keeps only the top metric: cpu, with 2 series.
        CardinalitySnapshot snapshot = db.TryGetCardinality(1).Ok();
        Assert.Equal(3, snapshot.TotalSeries);
        Assert.Equal([new MetricCardinality("cpu", 2)], snapshot.TopMetrics);
        // Series are listed in id order.
        Assert.Equal(["cpu", "mem", "cpu"], db.TryListSeries().Ok().Select(s => s.Key.Metric));
        Assert.Single(db.TryListSeries(0).Ok());

        TimeDoctorReport doctor = db.TryDoctor().Ok();
        // The counts include the active row appended after the checkpoint. The versions match
        // TimeSegmentLimits.PrimaryFormatVersion and TimeWal.FormatVersion.
        Assert.Equal((3, 6L, 2, 5L, 10, (ushort)4, (ushort)3),
            (doctor.RegisteredSeriesCount, doctor.SampleCount, doctor.EventTableCount, doctor.EventCount,
             doctor.MaxActiveSeries, doctor.PrimaryFormatVersion, doctor.WalFormatVersion));
        Assert.Equal(new FileInfo(t.Path).Length, doctor.PrimaryFileBytes);
        Assert.Equal(new FileInfo(t.Path + ".wal").Length, doctor.WalFileBytes);
    }

    /// <summary>
    /// Run both ways: recovery from the WAL alone, and recovery from segments after a checkpoint.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EveryAnswerSurvivesAReopen(bool checkpoint)
    {
        using TempDb t = new();
        string before;
        using (SelroRoLiveDatabase db = t.Create())
        {
            Workload.Fill(db);
            if (checkpoint)
            {
                db.TryCheckpoint().Ok();
                Assert.NotEmpty(t.SegmentFiles());
                // Six bytes is the bare WAL header, so the checkpoint left no frames.
                Assert.Equal(6, new FileInfo(t.Path + ".wal").Length);
            }

            before = Workload.Answers(db);
        }

        using SelroRoLiveDatabase reopened = t.Open();
        Assert.Equal(before, Workload.Answers(reopened));
        // A checkpoint after reopening must not change any answer.
        reopened.TryCheckpoint().Ok();
        Assert.Equal(before, Workload.Answers(reopened));
    }

    [Fact]
    public void BackupAndRestore()
    {
        using TempDb t = new();
        string root = Path.Combine(t.Dir, "backup");
        using SelroRoLiveDatabase db = t.Create();
        Workload.Fill(db);
        TimeBackupManifest manifest = db.TryBackup(root).Ok();
        // A second backup into the same root fails with Backup.
        Assert.Equal(TimeErrorKind.Backup, db.TryBackup(root).Fails());
        Assert.Equal(manifest, SelroRoLiveDatabaseFactory.TryReadBackupManifest(root).Ok());

        using (SelroRoLiveDatabase restored = SelroRoLiveDatabaseFactory.TryRestoreLive(
                   new SelroRoRestoreLiveOptions(root, Path.Combine(t.Dir, "copy.mtim"))).Ok())
        {
            Assert.Equal(Workload.Answers(db), Workload.Answers(restored));
        }

        // Restoring onto an existing target fails with FileExists.
        Assert.Equal(TimeErrorKind.FileExists, SelroRoLiveDatabaseFactory.TryRestoreLive(
            new SelroRoRestoreLiveOptions(root, Path.Combine(t.Dir, "copy.mtim"))).Fails());
        // Flipping the last byte of each backed-up file must make restore fail with Restore. The
        // byte is flipped back so the next pass starts from a good backup. Each pass uses a fresh
        // target name so FileExists cannot hide the Restore error.
        foreach (string name in new[] { TimeBackupPaths.PrimaryFileName, TimeBackupPaths.WalFileName })
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(root, name));
            bytes[^1] ^= 1;
            File.WriteAllBytes(Path.Combine(root, name), bytes);
            Assert.Equal(TimeErrorKind.Restore, SelroRoLiveDatabaseFactory.TryRestoreLive(
                new SelroRoRestoreLiveOptions(root, Path.Combine(t.Dir, name + ".restored"))).Fails());
            bytes[^1] ^= 1;
            File.WriteAllBytes(Path.Combine(root, name), bytes);
        }
    }

    [Fact]
    public void EventTablesAppendQueryLookupAndSearch()
    {
        using TempDb t = new();
        using SelroRoLiveDatabase db = t.Create();
        EventTableId logs = db.TryRegisterEventTable(Logs).Ok();
        // Registering the same table name with other fields returns the existing id.
        Assert.Equal(logs, db.TryRegisterEventTable(Logs with { Fields = [] }).Ok());
        Assert.Equal(1UL, db.TryAppendEvent(logs, 30, Cells("a", 1, "disk full")).Ok());
        db.TryAppendEventBatch(logs, [(10, Cells("b", 2, "Disk, disk and disk")), (30, Cells("a", 3, "full"))]).Ok();
        db.TryCheckpoint().Ok();
        // Event ids keep counting across the checkpoint: 1, then 2 and 3, then 4.
        Assert.Equal(4UL, db.TryAppendEvent(logs, 20, Cells("a", 4, "disk")).Ok());

        // Events are ordered by timestamp, then by id: 2 (10), 4 (20), 1 (30), 3 (30).
        Assert.Equal([2UL, 4UL, 1UL, 3UL], db.TryQueryEvents(logs, 0, 100, 10).Ok().Select(e => e.EventId));
        Assert.Equal([2UL], db.TryQueryEvents(logs, 0, 100, 1).Ok().Select(e => e.EventId));
        // The hits come back in id order, not timestamp order, since event 4 at 20 comes last.
        Assert.Equal([1UL, 3UL, 4UL], db.TryLookupInverted(logs, 0, "a", 10).Ok().Select(e => e.EventId));
        Assert.Equal([1UL, 3UL], db.TryLookupInvertedInTimeRange(logs, 0, "a", 25, 35, 10).Ok().Select(e => e.EventId));
        // Matching ignores case. Event 2 holds "disk" three times and scores 3, and ties are
        // ordered by id. Event 3 has no match.
        Assert.Equal(["3:2", "1:1", "1:4"], db.TrySearchFullText(logs, 2, "DISK", 10).Ok().Select(h => h.Score + ":" + h.Event.EventId));
        // Only event 1 holds both terms. Events holding just one term are not returned.
        Assert.Equal(["2:1"], db.TrySearchFullText(logs, 2, "full disk", 10).Ok().Select(h => h.Score + ":" + h.Event.EventId));

        Assert.Equal(TimeErrorKind.Argument, db.TryAppendEvent(logs, 1, Cells("a", 1, "x").RemoveAt(2)).Fails());
        Assert.Equal(TimeErrorKind.Argument, db.TryAppendEventBatch(logs,
            [(1, Cells("a", 1, "x")), (2, [LorrovexCellValue.Int64(1), LorrovexCellValue.Int64(1), LorrovexCellValue.Utf8String("x")])]).Fails());
        // Still 4, so the batch with one wrongly typed row stored nothing.
        Assert.Equal(4, db.TryQueryEvents(logs, 0, 100, 10).Ok().Count);
        // Field 1 holds the Int64 cell and is refused. Field 3 is past the three fields.
        Assert.Equal(TimeErrorKind.Argument, db.TryLookupInverted(logs, 1, "1", 10).Fails());
        Assert.Equal(TimeErrorKind.Argument, db.TrySearchFullText(logs, 3, "x", 10).Fails());
        Assert.Equal(TimeErrorKind.NotFound, db.TryAppendEvent(new EventTableId(9), 1, Cells("a", 1, "x")).Fails());
        Assert.Equal(TimeErrorKind.NotFound, db.TryQueryEvents(new EventTableId(9), 0, 1, 1).Fails());
    }

    [Fact]
    public void TracesAppendAndQuery()
    {
        using TempDb t = new();
        using SelroRoLiveDatabase db = t.Create();
        TraceTableId spans = db.Traces.TryRegisterTraceTable(Spans).Ok();
        // The trace id is stored trimmed, so " t1 " is found by, and compares equal to, "t1".
        db.Traces.TryAppendSpan(spans, Span(" t1 ", "s1", null, "api", 100)).Ok();
        db.Traces.TryAppendSpanBatch(spans, [Span("t1", "s2", "s1", "db", 110), Span("t2", "s3", null, "api", 300)]).Ok();

        TraceSpanRecord root = Assert.Single(db.Traces.TryQuerySpansByTraceId(spans, "t1", 1).Ok());
        Assert.Equal(Show(Span("t1", "s1", null, "api", 100)), Show(root));
        Assert.Equal(["s1", "s2"], db.Traces.TryQuerySpansByTraceId(spans, "t1", 10).Ok().Select(s => s.SpanId));
        // The span s1 at 100 falls outside [200, 400).
        Assert.Equal(["s3"], db.Traces.TryQuerySpansByService(spans, "api", 200, 400, 10).Ok().Select(s => s.SpanId));
        Assert.Equal(["s2"], db.Traces.TryQueryChildSpans(spans, "s1", 10).Ok().Select(s => s.SpanId));

        Assert.Equal(TimeErrorKind.Argument, db.Traces.TryAppendSpan(spans, Span("t3", "s4", null, "api", 100) with { EndTimeUnixNanos = 1 }).Fails());
        Assert.Equal(TimeErrorKind.Argument, db.Traces.TryAppendSpanBatch(spans,
            [Span("t3", "s5", null, "api", 1), Span("t3", "s6", null, " ", 1)]).Fails());
        Assert.Equal(TimeErrorKind.Argument, db.Traces.TryAppendSpan(spans, Span("t3", "s7", null, "api", 1) with { Kind = (SpanKind)6 }).Fails());
        // No t3 span exists, so the rejected batch stored none of its rows.
        Assert.Empty(db.Traces.TryQuerySpansByTraceId(spans, "t3", 10).Ok());
    }
}
