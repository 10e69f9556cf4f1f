/*
 * Answers range reads by merging sealed segments with the engine's active rows, and keeps those
 * segments up to date. Collect picks the catalog segments that overlap the range and gets their
 * rows through Rows, which fetches a tiered segment's rows from the object tier. It then seeks
 * inside each sorted row list and appends the active rows last. ChangeSegments edits sealed rows
 * in place and marks the segments for rewriting. Seal writes new and changed segments, then the
 * primary, then deletes retired files. A full seal then ends with Sweep, which moves cold segments
 * to the object tier.
 */
using System.Text.RegularExpressions;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo.Storage;

/// <summary>The sealed side of the store: reading, changing, sealing and tiering segments.</summary>
internal sealed partial class TimeColumnarStore
{
    /// <summary>
    /// An unregistered series is rejected before any segment is read. Active samples are searched
    /// with Seek, so they must be held in timestamp order.
    /// </summary>
    private Result<List<SamplePoint>> Samples(SeriesId id, int limit, long fromInclusive, long toExclusive, bool includeMax = false) =>
        Engine.IsRegistered(id)
            ? Collect(
                TimeSegmentKind.Samples,
                id.Value,
                limit,
                fromInclusive,
                toExclusive,
                includeMax,
                s => s.Samples!,
                (from, last) => Seek(Engine.ActiveSamples.GetValueOrDefault(id.Value) ?? [], from, last, p => p.TimestampUnixNanos),
                p => p.TimestampUnixNanos)
            : Result.Error<List<SamplePoint>>(Unregistered(id));

    /// <summary>A field ordinal, when given, must name a string field of the table.</summary>
    private Result<List<WideEventRecord>> Events(
        EventTableId tableId,
        int limit,
        ushort? fieldOrdinal,
        long fromInclusive,
        long toExclusive,
        bool includeMax = false)
    {
        EventTableSchema? schema = Engine.TryGetEventSchema(tableId);
        if (schema is null)
        {
            return Result.Error<List<WideEventRecord>>(TimeErrors.NotFound($"Event table {tableId} not found."));
        }

        // A null ordinal compares false in both tests and passes. An ordinal past the last field
        // fails the first test, so the array index in the second test is only reached for ordinals
        // in range.
        if (fieldOrdinal >= schema.Fields.Length || (fieldOrdinal is ushort ordinal && schema.Fields[ordinal].Kind != LorrovexCellKind.Utf8String))
        {
            return Result.Error<List<WideEventRecord>>(TimeErrors.Argument($"Field {fieldOrdinal} of {schema.TableName} is not a string field."));
        }

        return Collect(
            TimeSegmentKind.Events,
            tableId.Value,
            limit,
            fromInclusive,
            toExclusive,
            includeMax,
            s => s.Events!,
            // Active events are kept in arrival order, so they are scanned.
            (from, last) => Engine.ActiveEvents(tableId).Where(e => e.TimestampUnixNanos >= from && e.TimestampUnixNanos <= last),
            e => e.TimestampUnixNanos);
    }

    /// <summary>
    /// Rows of the owner's segments, in catalog order, then the active rows, within [from, to), or [from, to]
    /// when includeMax is set so that long.MaxValue can be reached.
    /// </summary>
    private Result<List<T>> Collect<T>(
        TimeSegmentKind kind,
        ulong owner,
        int limit,
        long from,
        long to,
        bool includeMax,
        Func<Segment, List<T>> rowsOf,
        Func<long, long, IEnumerable<T>> activeIn,
        Func<T, long> timestamp)
    {
        // This is the only use of limit here: Collect returns every row in range, and callers sort
        // and then truncate.
        if (limit < 1)
        {
            return Result.Error<List<T>>(TimeErrors.Argument("Query limit must be > 0."));
        }

        List<T> all = [];
        // An empty half-open range such as [5, 5) returns no rows. With includeMax the range is
        // closed, so [5, 5] can still match rows at 5.
        if (!includeMax && from >= to)
        {
            return Result.Success(all);
        }

        // The inclusive upper bound: to = 100 gives last = 99. With includeMax and to =
        // long.MaxValue, rows stamped long.MaxValue are kept, which to - 1 would drop.
        long last = includeMax ? to : to - 1;
        // A segment overlaps [from, last] when its max is at or after from and its min is at or
        // before last. Segment rows must be in timestamp order for Seek.
        foreach (Segment segment in Catalog(kind).Where(s => s.Entry.Owner == owner && s.Entry.MaxTimestamp >= from && s.Entry.MinTimestamp <= last))
        {
            // A failed fetch of one tiered segment fails the whole read, and rows already gathered
            // are dropped.
            if (!Rows(segment).IsSuccess(out Segment? rows, out var err))
            {
                return Result.Error<List<T>>(err!);
            }

            all.AddRange(Seek(rowsOf(rows), from, last, timestamp));
        }

        all.AddRange(activeIn(from, last));
        return Result.Success(all);
    }

    /// <summary>
    /// The rows in [from, last] of a list kept in timestamp order: a binary search finds the first,
    /// and the walk stops after the last.
    /// </summary>
    private static IEnumerable<T> Seek<T>(IReadOnlyList<T> rows, long from, long last, Func<T, long> timestamp)
    {
        // Lower-bound search for the first index whose timestamp is >= from. Example: stamps [10,
        // 20, 20, 30] with from 20 end at low = 1. With last 25 the walk yields both 20s and stops
        // at 30.
        int low = 0;
        int high = rows.Count;
        while (low < high)
        {
            int middle = low + ((high - low) / 2);
            if (timestamp(rows[middle]) < from)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        for (int i = low; i < rows.Count && timestamp(rows[i]) <= last; i++)
        {
            yield return rows[i];
        }
    }

    private IEnumerable<Segment> Catalog(TimeSegmentKind kind) => _segments.Where(s => s.Entry.Kind == kind);

    /// <summary>Resident rows, or rows fetched from the object tier for this read alone.</summary>
    private Result<Segment> Rows(Segment segment)
    {
        // A resident segment is returned as is. A tiered one is read into a fresh Segment that
        // shares the same Entry, so the original stays non-resident after the read.
        if (segment.Samples is not null || segment.Events is not null)
        {
            return Result.Success(segment);
        }

        if (_objects is null)
        {
            return Result.Error<Segment>(TimeErrors.Io(
                $"Segment {segment.Entry.FileName} is in the object tier, and no object tier is configured."));
        }

        Segment fetched = new(segment.Entry);
        Result read = ReadInto(fetched, _objects.Get, segment.Entry.FileName);
        return read.IsError(out var err) ? Result.Error<Segment>(err) : Result.Success(fetched);
    }

    private Result ReadInto(Segment segment, Func<string, Result<byte[]>> load, string name)
    {
        IError? err;
        if (segment.Entry.Kind == TimeSegmentKind.Samples)
        {
            Result<List<SamplePoint>> samples = SegmentFileSet.Read(load, name, TimeRecordCodec.ReadSample);
            // The out parameter writes the decoded list straight into the segment's field. On
            // error err is set and the field is left null.
            samples.IsSuccess(out segment.Samples, out err);
        }
        else
        {
            // An event segment needs its table's schema from the engine to decode rows, so the
            // table must be registered before the segment is read.
            EventTableSchema? schema = Engine.TryGetEventSchema(new EventTableId(segment.Entry.Owner));
            if (schema is null)
            {
                return Result.Error(TimeErrors.Format($"Segment {segment.Entry.FileName} names unknown table {segment.Entry.Owner}."));
            }

            SegmentFileSet.Read(load, name, r => TimeRecordCodec.ReadEvent(r, schema)).IsSuccess(out segment.Events, out err);
        }

        return err is null ? Result.Success() : Result.Error(err);
    }

    private Result<byte[]> LoadLocal(string path) => Result.Success(_files.ReadAllBytes(path));

    private string LocalPath(string name) => TimeSegmentPaths.File(_primaryPath, name);

    /// <summary>During replay: a seal may already have written this sample into a segment.</summary>
    private bool SealedHolds(SeriesId id, long timestamp, double value) =>
        Catalog(TimeSegmentKind.Samples).Any(s =>
            s.Entry.Owner == id.Value && s.Entry.MinTimestamp <= timestamp && s.Entry.MaxTimestamp >= timestamp &&
            Rows(s).IsSuccess(out Segment? rows, out _) &&
            Seek(rows.Samples!, timestamp, timestamp, p => p.TimestampUnixNanos)
                .Any(p => BitConverter.DoubleToInt64Bits(p.Value) == BitConverter.DoubleToInt64Bits(value)));

    /// <summary>
    /// A seal at this point is partial and never truncates the WAL. While replaying, no seal runs
    /// at all.
    /// </summary>
    private Result SealOverBudget() =>
        !Replaying && Engine.ActivePayloadBytes > _partitionBudgetBytes ? Seal(full: false) : Result.Success();

    /// <summary>
    /// Removes rows from the selected segments, bringing tiered ones back into memory when they change.
    /// A changed segment is marked for rewriting; one left empty leaves the catalog.
    /// </summary>
    private Result<long> ChangeSegments(Func<Segment, bool> select, Func<Segment, int> remove)
    {
        long removed = 0;
        // The selection is copied to a list first, because empty segments are removed from
        // _segments inside the loop.
        foreach (Segment segment in _segments.Where(select).ToList())
        {
            if (!Rows(segment).IsSuccess(out Segment? rows, out var err))
            {
                return Result.Error<long>(err!);
            }

            // A segment with nothing removed is skipped and stays as it was. A tiered segment in
            // that case is not made resident.
            int count = remove(rows);
            if (count == 0)
            {
                continue;
            }

            removed += count;
            // Copying the fetched rows back makes a tiered segment resident, so Seal can rewrite
            // it from memory.
            segment.Samples = rows.Samples;
            segment.Events = rows.Events;
            segment.Changed = true;
            List<long> stamps = segment.Stamps.ToList();
            segment.Entry.RowCount = stamps.Count;
            if (stamps.Count == 0)
            {
                // The emptied segment leaves the catalog now. Its entry waits in _leftCatalog
                // until the next Seal deletes its files.
                _segments.Remove(segment);
                _leftCatalog.Add(segment.Entry);
                continue;
            }

            // The entry is updated in place, so catalog range checks see the narrowed span before
            // the rewrite happens.
            segment.Entry.MinTimestamp = stamps.Min();
            segment.Entry.MaxTimestamp = stamps.Max();
        }

        return Result.Success(removed);
    }

    /// <summary>
    /// Seals the active rows into new segments (one per series or table and partition window) and rewrites
    /// changed segments under new names. A full seal is a checkpoint: it also empties the WAL and sweeps.
    /// A seal without it may fall inside a logged batch, so the WAL keeps that batch.
    /// </summary>
    private Result Seal(bool full)
    {
        try
        {
            List<Segment> sealing = [];
            foreach ((ulong series, List<SamplePoint> rows) in Engine.ActiveSamples)
            {
                // Rows are grouped by window index, timestamp / window. With a window of 1000,
                // stamps 0 to 999 go to one segment and 1000 to 1999 to the next.
                sealing.AddRange(rows.GroupBy(p => p.TimestampUnixNanos / _partitionWindowNanos)
                    .Select(g => NewSegment(TimeSegmentKind.Samples, series, g.Select(p => p.TimestampUnixNanos), g.ToList(), null)));
            }

            foreach (TimeEventTableEntry table in Engine.EventTables)
            {
                // Active events are in arrival order, so they are sorted by timestamp and then id
                // before grouping. Seek needs segment rows in timestamp order.
                sealing.AddRange(Engine.ActiveEvents(table.Id)
                    .OrderBy(e => e.TimestampUnixNanos).ThenBy(e => e.EventId)
                    .GroupBy(e => e.TimestampUnixNanos / _partitionWindowNanos)
                    .Select(g => NewSegment(TimeSegmentKind.Events, table.Id.Value, g.Select(e => e.TimestampUnixNanos), null, g.ToList())));
            }

            List<Segment> changed = _segments.Where(s => s.Changed).ToList();
            // Each changed segment is written again under a new file name, and its old entry is
            // retired below.
            sealing.AddRange(changed.Select(s => NewSegment(s.Entry.Kind, s.Entry.Owner, s.Stamps, s.Samples, s.Events)));

            foreach (Segment segment in sealing)
            {
                string path = LocalPath(segment.Entry.FileName);
                List<string> written = segment.Samples is not null
                    ? SegmentFileSet.Write(_files, path, segment.Entry, segment.Samples, TimeRecordCodec.WriteSample)
                    : SegmentFileSet.Write(_files, path, segment.Entry, segment.Events!, TimeRecordCodec.WriteEvent);
                foreach (string file in written)
                {
                    // Every written file is flushed before the primary is written, so the primary
                    // names only files already on disk. A flush error returns before the primary
                    // changes, and the active rows stay in the engine.
                    Result flushed = _durableFlush?.Invoke(file) ?? Result.Success();
                    if (flushed.IsError(out _))
                    {
                        return flushed;
                    }
                }
            }

            SeriesKeyDirectory.Write(_files, _primaryPath, Engine.Series);
            // The new catalog is the unchanged segments plus the newly sealed ones, written
            // atomically as the primary before it replaces _segments.
            List<Segment> next = [.. _segments.Except(changed), .. sealing];
            WritePrimary(next);
            _segments = next;
            _leftCatalog.AddRange(changed.Select(s => s.Entry));
            // The primary now holds every active row, so they leave the engine even if truncating fails;
            // replay skips what the segments already hold.
            Engine.ClearActive();
            if (full && TimeWal.Truncate(_files, _walPath).IsError(out var walErr))
            {
                return Result.Error(walErr);
            }

            // Retired files are deleted only after the new primary no longer names them. Tiered
            // copies are also deleted from the object store.
            foreach (TimeSegmentEntry gone in _leftCatalog.ToList())
            {
                foreach (string name in SegmentFileSet.FileNames(gone))
                {
                    _files.DeleteFile(LocalPath(name));
                    if (gone.InObjectTier)
                    {
                        _objects?.Delete(name);
                    }
                }

                _leftCatalog.Remove(gone);
            }

            return full ? Sweep() : Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(TimeErrors.Io(ex.Message));
        }
    }

    /// <summary>
    /// Uploads every local segment older than the hot window that no pin holds, marks it in the primary,
    /// then drops its local files and resident rows. An upload error leaves all of them local.
    /// </summary>
    private Result Sweep()
    {
        if (_objects is null || _localHotWindowNanos <= 0)
        {
            return Result.Success();
        }

        // Default clock values are in nanoseconds. With now 10_000 and a window of 1_000,
        // coldBefore is 9_000: a segment whose max is 8_999 goes cold, and one at 9_000 stays
        // local.
        long coldBefore = _tierClock() - _localHotWindowNanos;
        List<Segment> cold;
        // The pin table is read under its lock because Pin.Dispose changes it under the same lock.
        lock (_pins)
        {
            cold = _segments.Where(s => !s.Entry.InObjectTier && s.Entry.MaxTimestamp < coldBefore && !_pins.ContainsKey(s.Entry.FileName)).ToList();
        }

        // Every file is uploaded before any segment is marked, so a failed Put returns with the
        // catalog unchanged.
        foreach (string name in cold.SelectMany(s => SegmentFileSet.FileNames(s.Entry)))
        {
            Result put = _objects.Put(name, _files.ReadAllBytes(LocalPath(name)));
            if (put.IsError(out _))
            {
                return put;
            }
        }

        if (cold.Count > 0)
        {
            cold.ForEach(s => s.Entry.InObjectTier = true);
            // The primary records the tier move before any local file is deleted.
            WritePrimary(_segments);
            foreach (Segment segment in cold)
            {
                foreach (string name in SegmentFileSet.FileNames(segment.Entry))
                {
                    _files.DeleteFile(LocalPath(name));
                }

                segment.Samples = null;
                segment.Events = null;
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// stamps must not be empty, since Min and Max throw on an empty list. Groups are never empty,
    /// and changed segments left in the catalog have rows.
    /// </summary>
    private Segment NewSegment(TimeSegmentKind kind, ulong owner, IEnumerable<long> stamps, List<SamplePoint>? samples, List<WideEventRecord>? events)
    {
        List<long> all = stamps.ToList();
        return new Segment(new TimeSegmentEntry
        {
            FileName = $"seg-{_nextSegmentNumber++:D8}",
            Kind = kind,
            Owner = owner,
            MinTimestamp = all.Min(),
            MaxTimestamp = all.Max(),
            RowCount = all.Count,
        })
        {
            Samples = samples,
            Events = events,
        };
    }

    /// <summary>
    /// The primary snapshots the engine's id counters, the segment counter, the retention cutoff,
    /// the event tables and the entries of the given list.
    /// </summary>
    private void WritePrimary(List<Segment> segments) =>
        _files.WriteAllBytesAtomic(_primaryPath, TimePrimaryCodec.Encode(new TimePrimaryState
        {
            NextSeriesId = Engine.NextSeriesId,
            NextEventTableId = Engine.NextEventTableId,
            NextSegmentNumber = _nextSegmentNumber,
            RetentionCutoff = _retentionCutoff,
            EventTables = Engine.EventTables.ToList(),
            Segments = segments.Select(s => s.Entry).ToList(),
        }));

    /// <summary>
    /// Example: "Disk-Full 42x" gives ["disk", "full", "42x"].
    /// </summary>
    private static List<string> Words(string text) =>
        WordPattern().Matches(text.ToLowerInvariant()).Select(m => m.Value).ToList();

    [GeneratedRegex(@"[\p{L}\p{Nd}]+")]
    private static partial Regex WordPattern();

    /// <summary>
    /// Stops at the first failing row. Rows applied before it stay applied.
    /// </summary>
    private static Result Each<T>(IEnumerable<T> rows, Func<T, Result> apply)
    {
        foreach (T row in rows)
        {
            Result applied = apply(row);
            if (applied.IsError(out _))
            {
                return applied;
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// Keeps only the success or the error and drops the value.
    /// </summary>
    private static Result Plain<T>(Result<T> result) =>
        result.IsError(out var err) ? Result.Error(err) : Result.Success();

    /// <summary>A catalog entry with its resident rows: null while it lives only in the object tier.</summary>
    private sealed class Segment(TimeSegmentEntry entry)
    {
        public TimeSegmentEntry Entry { get; } = entry;

        /// <summary>
        /// At most one of Samples and Events is set, matching Entry.Kind. Both are null while the
        /// segment lives only in the object tier.
        /// </summary>
        public List<SamplePoint>? Samples;

        public List<WideEventRecord>? Events;

        /// <summary>
        /// Set by ChangeSegments. Seal then rewrites the segment and retires this entry.
        /// </summary>
        public bool Changed;

        /// <summary>Timestamps of the resident rows.</summary>
        public IEnumerable<long> Stamps =>
            Samples?.Select(p => p.TimestampUnixNanos) ?? Events!.Select(e => e.TimestampUnixNanos);
    }

    private sealed class Pin(TimeColumnarStore store, string fileName) : IDisposable
    {
        /// <summary>
        /// Makes Dispose idempotent, so a second call does not lower the shared count again.
        /// </summary>
        private bool _released;

        public void Dispose()
        {
            lock (store._pins)
            {
                // The key is removed at zero so that Sweep's ContainsKey treats the file as
                // unpinned.
                if (!_released && --store._pins[fileName] == 0)
                {
                    store._pins.Remove(fileName);
                }

                _released = true;
            }
        }
    }
}
