/*
 * Serves the store's public operations on top of a live engine: registration checks, ingest, range
 * and last-value reads, exact-match and word searches over event fields, deletes, retention,
 * checkpoints, WAL replay, backup and pins. Reads call Samples or Events, then sort, filter and
 * apply the limit here, because Collect returns sealed rows in catalog order followed by active
 * rows. Writes go to the engine first. Sealed rows are then edited through ChangeSegments and are
 * rewritten at the next Seal. Replay sets Replaying and feeds each frame through ApplyFrame, so it
 * calls the same methods the live path does.
 */
using System.Text;
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

/// <summary>
/// The engine's active rows plus the sealed segments. Reads merge both; a checkpoint seals the active
/// rows into segment files, rewrites changed segments, writes the key directory and the primary, empties
/// the WAL and moves cold segments to the object tier.
/// </summary>
internal sealed partial class TimeColumnarStore : IDisposable
{
    /// <summary>Reserved, as SelroRoCreateLiveOptions says: taken, not acted on.</summary>
    public const int DefaultSeriesKeyCacheBudgetBytes = 4 * 1024 * 1024;

    /// <summary>0 leaves every segment local.</summary>
    public const long DefaultLocalHotWindowNanos = 0;

    private readonly IFileAccessPort _files;
    private readonly string _primaryPath;
    private readonly string _walPath;
    private readonly int _partitionBudgetBytes;
    private readonly long _partitionWindowNanos;
    /// <summary>
    /// Called once for each segment file written. When it is null, files count as durable as soon
    /// as they are written.
    /// </summary>
    private readonly Func<string, Result>? _durableFlush;
    /// <summary>
    /// When null, nothing is tiered, and reading a segment marked as tiered fails with an Io error.
    /// </summary>
    private readonly ITimeSegmentStore? _objects;
    private readonly long _localHotWindowNanos;
    private readonly Func<long> _tierClock;
    /// <summary>
    /// Segment file name to the number of live pins. Sweep skips any name present here.
    /// </summary>
    private readonly Dictionary<string, int> _pins = [];
    /// <summary>
    /// Entries already dropped from the catalog whose files the next Seal deletes.
    /// </summary>
    private readonly List<TimeSegmentEntry> _leftCatalog = [];
    private List<Segment> _segments = [];
    private ulong _nextSegmentNumber = 1;
    /// <summary>
    /// long.MinValue means no retention has been applied yet, so any cutoff is new work.
    /// </summary>
    private long _retentionCutoff = long.MinValue;

    public TimeColumnarStore(
        IFileAccessPort files,
        string primaryPath,
        string walPath,
        LiveTimeEngine engine,
        int activePartitionBudgetBytes,
        long activePartitionWindowNanos,
        Func<string, Result>? durableFlush,
        int seriesKeyCacheBudgetBytes,
        ITimeSegmentStore? objects,
        long localHotWindowNanos,
        Func<long>? tierClock)
    {
        _files = files;
        _primaryPath = primaryPath;
        _walPath = walPath;
        Engine = engine;
        _partitionBudgetBytes = activePartitionBudgetBytes;
        _partitionWindowNanos = activePartitionWindowNanos;
        _durableFlush = durableFlush;
        SeriesKeyCacheBudgetBytes = seriesKeyCacheBudgetBytes;
        _objects = objects;
        _localHotWindowNanos = localHotWindowNanos;
        // A DateTimeOffset tick is 100 ns, so ticks × 100 gives nanoseconds since the Unix epoch.
        _tierClock = tierClock ?? (() => (DateTimeOffset.UtcNow - DateTimeOffset.UnixEpoch).Ticks * 100);
    }

    public LiveTimeEngine Engine { get; }

    /// <summary>Set while the WAL replays: no seal runs, and samples a segment already holds are skipped.</summary>
    public bool Replaying { get; set; }

    public int SeriesKeyCacheBudgetBytes { get; }

    public int RegisteredSeriesCount => Engine.SeriesCount;

    public ushort PrimaryFormatVersion => TimeSegmentLimits.PrimaryFormatVersion;

    public long SealedSampleCount => Catalog(TimeSegmentKind.Samples).Sum(s => s.Entry.RowCount);

    public long SealedEventCount => Catalog(TimeSegmentKind.Events).Sum(s => s.Entry.RowCount);

    public int ResidentSealedSampleCount => _segments.Sum(s => s.Samples?.Count ?? 0);

    public int ResidentSealedEventCount => _segments.Sum(s => s.Events?.Count ?? 0);

    /// <summary>
    /// Samples count a fixed size per row, and event rows use the engine's per-row estimate. Only
    /// resident segments count.
    /// </summary>
    public long ResidentPayloadBytes =>
        (long)ResidentSealedSampleCount * LiveTimeEngine.SampleBytes +
        _segments.Sum(s => s.Events?.Sum(LiveTimeEngine.EstimateBytes) ?? 0);

    /// <summary>
    /// Reads the key directory and makes the local segments resident. The caller maps an IOException
    /// to an Io error, so a damaged file is reported that way.
    /// </summary>
    public void LoadCatalog(TimePrimaryState state)
    {
        // The counters are restored first, so later seals keep numbering from where the primary
        // left off.
        _nextSegmentNumber = state.NextSegmentNumber;
        _retentionCutoff = state.RetentionCutoff;
        if (!SeriesKeyDirectory.Read(_files, _primaryPath).IsSuccess(out List<SeriesCatalogEntry>? series, out var err))
        {
            throw new IOException(err!.Message);
        }

        // Series are registered before segments load, so replay and reads find them.
        foreach (SeriesCatalogEntry entry in series)
        {
            Engine.ApplyRegister(entry.Id, entry.Key);
        }

        foreach (TimeSegmentEntry entry in state.Segments)
        {
            Segment segment = new(entry);
            // Tiered segments are left non-resident. Local ones are read from disk, and each event
            // segment needs its table already registered in the engine.
            if (!entry.InObjectTier && ReadInto(segment, LoadLocal, LocalPath(entry.FileName)).IsError(out err))
            {
                throw new IOException(err.Message);
            }

            _segments.Add(segment);
        }
    }

    public Result<SeriesId?> FindSeries(SeriesKey key) => Result.Success(Engine.FindSeries(key));

    public Result EnsureSeries(SeriesId id, out bool created)
    {
        created = false;
        if (!Engine.IsRegistered(id))
        {
            return Result.Error(Unregistered(id));
        }

        // created is true only when this call made the active slot. ReleaseSeries uses it so that
        // only the call that created a slot undoes it.
        created = Engine.EnsureActive(id);
        return Result.Success();
    }

    public void ReleaseSeries(SeriesId id, bool created)
    {
        if (created)
        {
            Engine.ReleaseActive(id);
        }
    }

    public Result IngestSample(SeriesId id, long timestampUnixNanos, double value)
    {
        // Replay may bring back a sample that an earlier partial seal already wrote, so an exact
        // duplicate is skipped.
        if (Replaying && SealedHolds(id, timestampUnixNanos, value))
        {
            return Result.Success();
        }

        Engine.AddSample(id, new SamplePoint(timestampUnixNanos, value));
        return SealOverBudget();
    }

    /// <summary>The event is already in the engine; this only seals when the active rows grew past the budget.</summary>
    public Result IngestEvent(EventTableId tableId, ulong eventId, long timestampUnixNanos) => SealOverBudget();

    public Result<IReadOnlyList<SamplePoint>> QueryRange(SeriesId id, long fromInclusive, long toExclusive, int limit)
    {
        Result<List<SamplePoint>> rows = Samples(id, limit, fromInclusive, toExclusive);
        // OrderBy is stable, so rows with equal timestamps keep their collected order: sealed rows
        // in catalog order, then active rows.
        return rows.IsSuccess(out List<SamplePoint>? all, out var err)
            ? Result.Success<IReadOnlyList<SamplePoint>>(all.OrderBy(p => p.TimestampUnixNanos).Take(limit).ToList())
            : Result.Error<IReadOnlyList<SamplePoint>>(err!);
    }

    /// <summary>The latest timestamp wins; of equal timestamps, the last to arrive.</summary>
    public Result<SamplePoint?> Last(SeriesId id)
    {
        // Collect ignores the limit, so the whole series is gathered. includeMax lets a sample
        // stamped long.MaxValue count.
        Result<List<SamplePoint>> rows = Samples(id, 1, long.MinValue, long.MaxValue, includeMax: true);
        return rows.IsSuccess(out List<SamplePoint>? all, out var err)
            ? Result.Success<SamplePoint?>(all.Count == 0 ? null : all.OrderBy(p => p.TimestampUnixNanos).Last())
            : Result.Error<SamplePoint?>(err!);
    }

    public Result<IReadOnlyList<WideEventRecord>> QueryEvents(EventTableId tableId, long fromInclusive, long toExclusive, int limit)
    {
        Result<List<WideEventRecord>> rows = Events(tableId, limit, null, fromInclusive, toExclusive);
        return rows.IsSuccess(out List<WideEventRecord>? all, out var err)
            ? Result.Success<IReadOnlyList<WideEventRecord>>(
                all.OrderBy(e => e.TimestampUnixNanos).ThenBy(e => e.EventId).Take(limit).ToList())
            : Result.Error<IReadOnlyList<WideEventRecord>>(err!);
    }

    public Result<IReadOnlyList<WideEventRecord>> LookupInverted(EventTableId tableId, ushort fieldOrdinal, string exactValue, int limit) =>
        LookupInvertedInTimeRange(tableId, fieldOrdinal, exactValue, long.MinValue, long.MaxValue, limit, includeMax: true);

    public Result<IReadOnlyList<WideEventRecord>> LookupInvertedInTimeRange(
        EventTableId tableId,
        ushort fieldOrdinal,
        string exactValue,
        long fromInclusive,
        long toExclusive,
        int limit,
        bool includeMax = false)
    {
        Result<List<WideEventRecord>> rows = Events(tableId, limit, fieldOrdinal, fromInclusive, toExclusive, includeMax);
        // Events has already rejected an ordinal that is out of range or not a string field. The
        // match is ordinal and case-sensitive, and hits are ordered by event id.
        return rows.IsSuccess(out List<WideEventRecord>? all, out var err)
            ? Result.Success<IReadOnlyList<WideEventRecord>>(all
                .Where(e => string.Equals(e.Cells[fieldOrdinal].GetUtf8String(), exactValue, StringComparison.Ordinal))
                .OrderBy(e => e.EventId)
                .Take(limit)
                .ToList())
            : Result.Error<IReadOnlyList<WideEventRecord>>(err!);
    }

    /// <summary>
    /// A hit holds every word of the query (words are runs of letters and digits, lower-cased); its score
    /// counts the occurrences of the query's words in the field. Best score first, then id.
    /// </summary>
    public Result<IReadOnlyList<EventSearchHit>> SearchFullText(EventTableId tableId, ushort fieldOrdinal, string query, int limit)
    {
        Result<List<WideEventRecord>> rows = Events(tableId, limit, fieldOrdinal, long.MinValue, long.MaxValue, includeMax: true);
        if (!rows.IsSuccess(out List<WideEventRecord>? all, out var err))
        {
            return Result.Error<IReadOnlyList<EventSearchHit>>(err!);
        }

        // A query with no words gives an empty set, and the Count check then returns no hits.
        HashSet<string> wanted = [.. Words(query)];
        List<EventSearchHit> hits = [];
        foreach (WideEventRecord row in all)
        {
            List<string> words = Words(row.Cells[fieldOrdinal].GetUtf8String());
            // Example: query "disk full" against "Disk full, disk replaced" gives words [disk,
            // full, disk, replaced]. Both query words are present, so the score is 3.
            if (wanted.Count > 0 && wanted.IsSubsetOf(words))
            {
                hits.Add(new EventSearchHit(row, words.Count(wanted.Contains)));
            }
        }

        return Result.Success<IReadOnlyList<EventSearchHit>>(
            hits.OrderByDescending(h => h.Score).ThenBy(h => h.Event.EventId).Take(limit).ToList());
    }

    /// <summary>Removes from active and sealed rows; a sealed segment that changes is rewritten at the next checkpoint.</summary>
    public Result<int> DeleteRange(SeriesId id, long fromInclusive, long toExclusive)
    {
        if (!Engine.IsRegistered(id))
        {
            return Result.Error<int>(Unregistered(id));
        }

        // The same half-open test, [from, to), is used for active and sealed rows, so both sides
        // delete the same rows.
        bool Doomed(SamplePoint p) => p.TimestampUnixNanos >= fromInclusive && p.TimestampUnixNanos < toExclusive;
        long removed = Engine.RemoveSamples(id.Value, Doomed);
        // Only sample segments of this series whose span overlaps [from, to) are fetched or
        // changed.
        Result<long> sealedRemoved = ChangeSegments(
            s => s.Entry.Kind == TimeSegmentKind.Samples && s.Entry.Owner == id.Value &&
                 s.Entry.MaxTimestamp >= fromInclusive && s.Entry.MinTimestamp < toExclusive,
            s => s.Samples!.RemoveAll(Doomed));
        return sealedRemoved.IsSuccess(out long more, out var err)
            ? Result.Success((int)(removed + more))
            : Result.Error<int>(err!);
    }

    public bool RetentionAlreadyCovered(long cutoff) => cutoff <= _retentionCutoff;

    /// <summary>Removes every sample and event at or before the cutoff and records the cutoff.</summary>
    public Result<long> ApplyRetention(long cutoff)
    {
        // Active rows at or before the cutoff are removed first, then sealed rows in every segment
        // of either kind whose min is at or before the cutoff.
        long removed = Engine.ActiveSamples.Keys.ToList().Sum(id => Engine.RemoveSamples(id, p => p.TimestampUnixNanos <= cutoff));
        removed += Engine.EventTables.ToList().Sum(t => Engine.RemoveEvents(t.Id, e => e.TimestampUnixNanos <= cutoff));
        Result<long> sealedRemoved = ChangeSegments(
            s => s.Entry.MinTimestamp <= cutoff,
            s => s.Samples?.RemoveAll(p => p.TimestampUnixNanos <= cutoff) ?? s.Events!.RemoveAll(e => e.TimestampUnixNanos <= cutoff));
        // The cutoff only moves forward: applying 500 and then 300 leaves it at 500.
        _retentionCutoff = Math.Max(_retentionCutoff, cutoff);
        return sealedRemoved.IsSuccess(out long more, out var err)
            ? Result.Success(removed + more)
            : Result.Error<long>(err!);
    }

    public Result Checkpoint() => Seal(full: true);

    /// <summary>A checkpoint already writes the primary in the current form.</summary>
    public Result UnloadV3Body() => Checkpoint();

    /// <summary>Replays one WAL frame through the same engine and store calls as the live path.</summary>
    public Result ApplyFrame(TimeWalOp op, byte[] payload)
    {
        try
        {
            using BinaryReader r = new(new MemoryStream(payload), Encoding.UTF8);
            switch (op)
            {
                case TimeWalOp.RegisterSeries:
                    // Each case reads its payload in the same field order as the matching WAL
                    // encoder.
                    return Engine.ApplyRegister(new SeriesId(r.ReadUInt64()), TimeRecordCodec.ReadKey(r));
                case TimeWalOp.Append:
                // Single appends and batches decode the same way, and every sample goes through
                // IngestSample, so duplicates held by sealed segments are skipped.
                case TimeWalOp.AppendBatch:
                    (SeriesId id, SamplePoint[] samples) = TimeWal.DecodeAppendBatch(r);
                    return Each(samples, s => IngestSample(id, s.TimestampUnixNanos, s.Value));
                case TimeWalOp.DeleteRange:
                    return Plain(DeleteRange(new SeriesId(r.ReadUInt64()), r.ReadInt64(), r.ReadInt64()));
                case TimeWalOp.ApplyRetention:
                    return Plain(ApplyRetention(r.ReadInt64()));
                case TimeWalOp.RegisterEventTable:
                    (EventTableId tableId, EventTableSchema schema) = EventWalCodec.DecodeRegister(r);
                    return Engine.ApplyRegisterEventTable(tableId, schema);
                default:
                    // Any other op is treated as an event append. It fails when the frame names a
                    // table the engine does not know.
                    EventTableId table = EventWalCodec.DecodeTableId(r);
                    EventTableSchema? rowSchema = Engine.TryGetEventSchema(table);
                    return rowSchema is null
                        ? Result.Error(TimeErrors.Format($"WAL events name unknown table {table.Value}."))
                        : Each(EventWalCodec.DecodeRows(r, rowSchema), e =>
                        {
                            Result applied = Engine.ApplyAppendEvent(table, e.EventId, e.TimestampUnixNanos, e.Cells);
                            // Each event goes into the engine first. IngestEvent only checks the
                            // budget, and no seal runs during replay.
                            return applied.IsError(out _) ? applied : IngestEvent(table, e.EventId, e.TimestampUnixNanos);
                        });
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException)
        {
            // Decode errors from truncated or malformed payloads become a Format error that names
            // the op.
            return Result.Error(TimeErrors.Format($"WAL {op} frame does not decode: {ex.Message}"));
        }
    }

    public void CopySegmentsToBackup(string backupRoot)
    {
        // Only local segments are copied. Tiered segments are not copied here.
        foreach (Segment segment in _segments.Where(s => !s.Entry.InObjectTier))
        {
            foreach (string name in SegmentFileSet.FileNames(segment.Entry))
            {
                _files.WriteAllBytesAtomic(TimeSegmentPaths.BackupFile(backupRoot, name), _files.ReadAllBytes(LocalPath(name)));
            }
        }

        SeriesKeyDirectory.CopyToBackup(_files, _primaryPath, backupRoot);
    }

    public Result<IReadOnlyList<SeriesCatalogEntry>> ListSeries(int cap) =>
        Result.Success<IReadOnlyList<SeriesCatalogEntry>>(Engine.Series.Take(cap).ToList());

    public Result<CardinalitySnapshot> CaptureCardinality(int topN) =>
        Result.Success(new CardinalitySnapshot(
            Engine.SeriesCount,
            Engine.Series
                .GroupBy(s => s.Key.Metric)
                .Select(g => new MetricCardinality(g.Key, g.Count()))
                .OrderByDescending(m => m.SeriesCount)
                .ThenBy(m => m.Metric, StringComparer.Ordinal)
                .Take(Math.Max(0, topN))
                .ToList()));

    /// <summary>Holds a segment out of the object tier sweep until the handle is disposed.</summary>
    public IDisposable PinSegmentFile(string fileName)
    {
        lock (_pins)
        {
            // A missing name starts from 0, so the first pin sets the count to 1.
            _pins[fileName] = _pins.GetValueOrDefault(fileName) + 1;
        }

        return new Pin(this, fileName);
    }

    private static IError Unregistered(SeriesId id) => TimeErrors.NotFound($"Series {id.Value} is not registered.");

    /// <summary>
    /// Releases the object tier only when it implements IDisposable.
    /// </summary>
    public void Dispose() => (_objects as IDisposable)?.Dispose();
}
