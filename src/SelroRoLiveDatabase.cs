/*
 * Wraps a columnar store and its engine behind one lock, and records every data or registration
 * change in a write-ahead log before applying it. Changing calls follow one order under the lock:
 * validate the input, return early when the change is already present (where such a check exists),
 * append one WAL record, then apply it to the engine or store. When the WAL append fails nothing
 * is applied, and sample and delete paths hand the EnsureSeries flag back to ReleaseSeries. Reads
 * take the same lock and delegate to the store. Backup checkpoints first, copies the files and
 * segments, then writes a manifest.
 */
using System.Collections.Immutable;
using SelroRo.Backup;
using SelroRo.Storage;
using LorrovexWire;
using LorrovexWire.IO;
using LorrovexWire.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace SelroRo;

/// <summary>
/// Live embedded Time database: append-only WAL, operator backup, and multi-point time-series.
/// </summary>
public sealed class SelroRoLiveDatabase : ISelroRoDatabase, IDisposable, ISelroRoEventStore
{
    /// <summary>
    /// File port used only by the doctor report (file lengths) and by backup (existence checks,
    /// reads and atomic writes).
    /// </summary>
    private readonly IFileAccessPort _files;
    private readonly string _primaryPath;
    private readonly string _walPath;
    /// <summary>
    /// Zero or below disables the series limit, because the check in TryRegisterSeries requires a
    /// positive value.
    /// </summary>
    private readonly int _maxActiveSeries;
    private readonly LiveTimeEngine _engine;
    /// <summary>
    /// Taken from the store, so the engine calls here and the store calls act on the same engine.
    /// </summary>
    private readonly TimeColumnarStore _store;
    private readonly TimeWal _wal;
    private readonly SelroRoTraceStore _traces;
    /// <summary>
    /// Serialises every public operation, so the check-then-log-then-apply sequences below never
    /// interleave.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Set only by Dispose while holding the gate; public methods test it before taking the lock.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Only the store is null-checked; the engine is read from it rather than passed in.
    /// </summary>
    internal SelroRoLiveDatabase(
        IFileAccessPort files,
        string primaryPath,
        string walPath,
        int maxActiveSeries,
        TimeColumnarStore store,
        TimeWal wal)
    {
        ArgumentNullException.ThrowIfNull(store);
        _files = files;
        _primaryPath = primaryPath;
        _walPath = walPath;
        _maxActiveSeries = maxActiveSeries;
        _store = store;
        _engine = store.Engine;
        _wal = wal;
        // The trace store receives this instance.
        _traces = new SelroRoTraceStore(this);
    }

    /// <inheritdoc />
    public ISelroRoTraceStore Traces => _traces;

    /// <summary>
    /// Registers a series and records it in the WAL before acknowledging.
    /// </summary>
    public Result<SeriesId> TryRegisterSeries(SeriesKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        ObjectDisposedException.ThrowIf(_disposed, this);

        lock (_gate)
        {
            // Looking the key up first makes registration idempotent: a known key returns its id
            // with no WAL record and without counting against the limit.
            Result<SeriesId?> existing = _store.FindSeries(key);
            if (!existing.IsSuccess(out SeriesId? existingId, out IError? err))
            {
                return Result.Error<SeriesId>(err!);
            }

            if (existingId is not null)
            {
                return Result.Success(existingId.Value);
            }

            // Applies only to new keys. Example: limit 2 with 2 registered rejects a third new
            // key, while either existing key still returns its id above.
            if (_maxActiveSeries > 0 && _store.RegisteredSeriesCount >= _maxActiveSeries)
            {
                return Result.Error<SeriesId>(
                    TimeErrors.Cardinality($"Active series limit reached ({_maxActiveSeries}). Refuse cardinality bomb."));
            }

            // The id is read from the engine before logging so the WAL record and the applied
            // registration carry the same id.
            SeriesId id = new(_engine.NextSeriesId);
            // The WAL record is written first; if it fails, the engine never sees the series.
            Result walResult = _wal.Append(TimeWalOp.RegisterSeries, TimeWal.EncodeRegister(id, key));
            if (walResult.IsError(out IError? walErr))
            {
                return Result.Error<SeriesId>(walErr!);
            }

            Result applyResult = _engine.ApplyRegister(id, key);
            return applyResult.IsError(out IError? applyErr)
                ? Result.Error<SeriesId>(applyErr!)
                : Result.Success(id);
        }
    }

    /// <summary>
    /// Appends one sample after durable WAL delta.
    /// </summary>
    public Result TryAppend(SeriesId seriesId, long timestampUnixNanos, double value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Non-finite values are refused before the lock, so they never reach the WAL.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return Result.Error(TimeErrors.Argument("Sample value must be a finite IEEE-754 number."));
        }

        lock (_gate)
        {
            // createdSeries records whether this call created the series; each failure path below
            // hands it to ReleaseSeries.
            Result seriesResult = _store.EnsureSeries(seriesId, out bool createdSeries);
            if (seriesResult.IsError(out IError? seriesErr))
            {
                return Result.Error(seriesErr!);
            }

            // A sample with the same timestamp and equal value already stored returns success with
            // no WAL record, so a retried append does not log twice.
            if (SampleAlreadyStored(seriesId, timestampUnixNanos, value))
            {
                return Result.Success();
            }

            Result walResult = _wal.Append(
                TimeWalOp.Append,
                TimeWal.EncodeAppend(seriesId, timestampUnixNanos, value));
            if (walResult.IsError(out IError? walErr))
            {
                // The sample was never logged, so the series set up for this call is released and
                // the error returned.
                _store.ReleaseSeries(seriesId, createdSeries);
                return Result.Error(walErr!);
            }

            // Ingest runs only after the WAL record succeeded.
            Result applied = _store.IngestSample(seriesId, timestampUnixNanos, value);
            if (applied.IsError(out IError? applyErr))
            {
                _store.ReleaseSeries(seriesId, createdSeries);
            }

            return applied;
        }
    }

    /// <summary>
    /// Appends an ordered batch after one durable WAL delta.
    /// </summary>
    public Result TryAppendBatch(SeriesId seriesId, ReadOnlySpan<SamplePoint> samples)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // An empty batch succeeds without taking the lock or writing anything.
        if (samples.Length == 0)
        {
            return Result.Success();
        }

        // Every value is checked before any write, so one non-finite value rejects the whole batch
        // with nothing logged.
        foreach (SamplePoint sample in samples)
        {
            if (double.IsNaN(sample.Value) || double.IsInfinity(sample.Value))
            {
                return Result.Error(TimeErrors.Argument("Sample value must be a finite IEEE-754 number."));
            }
        }

        lock (_gate)
        {
            Result seriesResult = _store.EnsureSeries(seriesId, out bool createdSeries);
            if (seriesResult.IsError(out IError? seriesErr))
            {
                return Result.Error(seriesErr!);
            }

            // Skips only when every sample is already stored; if one is missing, the whole batch,
            // stored samples included, is logged and ingested again.
            if (BatchAlreadyStored(seriesId, samples))
            {
                return Result.Success();
            }

            // One WAL record covers the whole batch.
            Result walResult = _wal.Append(TimeWalOp.AppendBatch, TimeWal.EncodeAppendBatch(seriesId, samples));
            if (walResult.IsError(out IError? walErr))
            {
                _store.ReleaseSeries(seriesId, createdSeries);
                return Result.Error(walErr!);
            }

            // Samples are ingested in order; a failure partway returns the error and leaves the
            // earlier samples ingested.
            foreach (SamplePoint sample in samples)
            {
                Result applied = _store.IngestSample(seriesId, sample.TimestampUnixNanos, sample.Value);
                if (applied.IsError(out IError? applyErr))
                {
                    _store.ReleaseSeries(seriesId, createdSeries);
                    return Result.Error(applyErr!);
                }
            }

            return Result.Success();
        }
    }

    /// <summary>
    /// Stops at the first sample not found. An empty span would yield true, but TryAppendBatch
    /// returns before calling this with one.
    /// </summary>
    private bool BatchAlreadyStored(SeriesId seriesId, ReadOnlySpan<SamplePoint> samples)
    {
        foreach (SamplePoint sample in samples)
        {
            if (!SampleAlreadyStored(seriesId, sample.TimestampUnixNanos, sample.Value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Finds a sample at exactly this timestamp by querying the half-open range [t, t+1) with limit
    /// 1, then compares timestamp and value.
    /// </summary>
    private bool SampleAlreadyStored(SeriesId seriesId, long timestampUnixNanos, double value)
    {
        // t + 1 would overflow at long.MaxValue and wrap to long.MinValue, giving an unusable
        // range, so that timestamp is compared against the series' last sample instead.
        if (timestampUnixNanos == long.MaxValue)
        {
            if (_store.Last(seriesId).IsSuccess(out SamplePoint? lastStored, out _) &&
                lastStored is not null)
            {
                // Matches only when the last stored sample sits at long.MaxValue with an equal
                // value.
                return lastStored.Value.TimestampUnixNanos == timestampUnixNanos &&
                       lastStored.Value.Value.Equals(value);
            }

            return false;
        }

        if (_store.QueryRange(
                    seriesId,
                    timestampUnixNanos,
                    timestampUnixNanos + 1L,
                    limit: 1).IsSuccess(out IReadOnlyList<SamplePoint>? rows, out _) &&
            rows is not null && rows.Count > 0)
        {
            SamplePoint stored = rows[0];
            // The timestamp is compared again even though the range admits only t.
            return stored.TimestampUnixNanos == timestampUnixNanos && stored.Value.Equals(value);
        }

        return false;
    }

    /// <summary>
    /// No argument checks here; range and limit go to the store as given.
    /// </summary>
    public Result<IReadOnlyList<SamplePoint>> TryQueryRange(
        SeriesId seriesId,
        long fromInclusive,
        long toExclusive,
        int limit)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            return _store.QueryRange(seriesId, fromInclusive, toExclusive, limit);
        }
    }

    public Result<SamplePoint?> TryLast(SeriesId seriesId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            return _store.Last(seriesId);
        }
    }

    public Result<int> TryDeleteRange(SeriesId seriesId, long fromInclusive, long toExclusive)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Empty or reversed ranges are refused before locking; for example from 5 to 5 is an
        // error, not zero deletions.
        if (fromInclusive >= toExclusive)
        {
            return Result.Error<int>(TimeErrors.Argument("Delete range requires fromInclusive < toExclusive."));
        }

        lock (_gate)
        {
            // Every exit after this point calls ReleaseSeries with the createdSeries flag.
            Result seriesResult = _store.EnsureSeries(seriesId, out bool createdSeries);
            if (seriesResult.IsError(out IError? seriesErr))
            {
                return Result.Error<int>(seriesErr!);
            }

            // A one-row preview tells whether anything lies in the range, so an empty range
            // returns 0 without a WAL record.
            Result<IReadOnlyList<SamplePoint>> preview = _store.QueryRange(seriesId, fromInclusive, toExclusive, 1);
            if (!preview.IsSuccess(out IReadOnlyList<SamplePoint>? previewRows, out IError? previewErr))
            {
                _store.ReleaseSeries(seriesId, createdSeries);
                return Result.Error<int>(previewErr!);
            }

            if (previewRows.Count == 0)
            {
                _store.ReleaseSeries(seriesId, createdSeries);
                return Result.Success(0);
            }

            Result walResult = _wal.Append(
                TimeWalOp.DeleteRange,
                TimeWal.EncodeDeleteRange(seriesId, fromInclusive, toExclusive));
            if (walResult.IsError(out IError? walErr))
            {
                _store.ReleaseSeries(seriesId, createdSeries);
                return Result.Error<int>(walErr!);
            }

            // The count comes from the store; the series is released whether the delete succeeded
            // or not.
            Result<int> outcome = _store.DeleteRange(seriesId, fromInclusive, toExclusive);
            _store.ReleaseSeries(seriesId, createdSeries);
            return outcome;
        }
    }

    public Result<long> TryApplyRetention(long retainAfterExclusive)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            // When the store already covers this cutoff, 0 is returned and nothing is logged.
            if (_store.RetentionAlreadyCovered(retainAfterExclusive))
            {
                return Result.Success(0L);
            }

            Result walResult = _wal.Append(
                TimeWalOp.ApplyRetention,
                TimeWal.EncodeRetention(retainAfterExclusive));
            if (walResult.IsError(out IError? walErr))
            {
                return Result.Error<long>(walErr!);
            }

            // The removed count comes from the store only after the cutoff is logged.
            return _store.ApplyRetention(retainAfterExclusive);
        }
    }

    public Result<CardinalitySnapshot> TryGetCardinality(int topN = 10)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            return _store.CaptureCardinality(topN);
        }
    }

    public Result<TimeDoctorReport> TryDoctor()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            // Sample and event totals add the engine's counts to the store's sealed counts; file
            // sizes come from the file port.
            TimeDoctorReport report = new(
                _primaryPath,
                _walPath,
                _store.RegisteredSeriesCount,
                _engine.TotalSampleCount + _store.SealedSampleCount,
                _engine.ActiveEventTableCount,
                _engine.TotalEventCount + _store.SealedEventCount,
                _files.GetFileLengthBytes(_primaryPath),
                _files.GetFileLengthBytes(_walPath),
                _maxActiveSeries,
                _store.PrimaryFormatVersion,
                TimeWal.FormatVersion);
            return Result.Success(report);
        }
    }

    public Result<IReadOnlyList<SeriesCatalogEntry>> TryListSeries(int limit = 1000)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Limits below 1 become 1; for example -5 or 0 lists at most one series.
        int cap = limit < 1 ? 1 : limit;
        lock (_gate)
        {
            return _store.ListSeries(cap);
        }
    }

    public Result<EventTableId> TryRegisterEventTable(EventTableSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ObjectDisposedException.ThrowIf(_disposed, this);

        lock (_gate)
        {
            // Tables are matched by name, so registering a name again returns the existing id
            // without a WAL record; no table limit applies.
            if (_engine.TryGetEventTableId(schema.TableName, out EventTableId existingId))
            {
                return Result.Success(existingId);
            }

            // The id is read from the engine before logging so the WAL record and the applied
            // table share it.
            EventTableId id = new(_engine.NextEventTableId);
            Result walResult = _wal.Append(
                TimeWalOp.RegisterEventTable,
                EventWalCodec.EncodeRegister(id, schema));
            if (walResult.IsError(out IError? walErr))
            {
                return Result.Error<EventTableId>(walErr!);
            }

            Result applyResult = _engine.ApplyRegisterEventTable(id, schema);
            return applyResult.IsError(out IError? applyErr)
                ? Result.Error<EventTableId>(applyErr!)
                : Result.Success(id);
        }
    }

    public Result<ulong> TryAppendEvent(EventTableId tableId, long timestampUnixNanos, ImmutableArray<LorrovexCellValue> cells)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            // The schema is needed again below to encode the WAL payload.
            EventTableSchema? schema = _engine.TryGetEventSchema(tableId);
            if (schema is null)
            {
                return Result.Error<ulong>(TimeErrors.NotFound($"Event table {tableId} not found."));
            }

            // Cells are validated against the table before an id is read or anything logged.
            Result validate = _engine.TryValidateEventCells(tableId, cells);
            if (validate.IsError(out IError? validateErr))
            {
                return Result.Error<ulong>(validateErr!);
            }

            // The event id is read before the WAL write so the logged record and the applied event
            // carry the same id.
            Result<ulong> idResult = _engine.TryPeekNextEventId(tableId);
            if (!idResult.IsSuccess(out ulong eventId, out IError? idErr))
            {
                return Result.Error<ulong>(idErr!);
            }

            Result<byte[]> walPayload = EventWalCodec.TryEncodeAppend(
                tableId,
                eventId,
                timestampUnixNanos,
                schema,
                cells);
            if (!walPayload.IsSuccess(out byte[]? payload, out IError? payloadErr))
            {
                return Result.Error<ulong>(payloadErr!);
            }

            Result walResult = _wal.Append(TimeWalOp.AppendEvent, payload);
            if (walResult.IsError(out IError? walErr))
            {
                return Result.Error<ulong>(walErr!);
            }

            // The engine is applied first, then the store receives the id and timestamp; either
            // error is returned after the WAL record exists.
            Result applyResult = _engine.ApplyAppendEvent(tableId, eventId, timestampUnixNanos, cells);
            if (applyResult.IsError(out IError? applyErr))
            {
                return Result.Error<ulong>(applyErr!);
            }

            Result tierResult = _store.IngestEvent(tableId, eventId, timestampUnixNanos);
            return tierResult.IsError(out IError? tierErr)
                ? Result.Error<ulong>(tierErr!)
                : Result.Success(eventId);
        }
    }

    public Result TryAppendEventBatch(
        EventTableId tableId,
        ReadOnlySpan<(long TimestampUnixNanos, ImmutableArray<LorrovexCellValue> Cells)> rows)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // An empty batch succeeds without taking the lock.
        if (rows.Length == 0)
        {
            return Result.Success();
        }

        // acquired tracks whether Enter returned, so finally exits only a lock this call holds.
        bool acquired = false;
        try
        {
            _gate.Enter();
            acquired = true;
            EventTableSchema? schema = _engine.TryGetEventSchema(tableId);
            if (schema is null)
            {
                return Result.Error(TimeErrors.NotFound($"Event table {tableId} not found."));
            }

            (ulong EventId, long Timestamp, ImmutableArray<LorrovexCellValue> Cells)[] staged =
                new (ulong, long, ImmutableArray<LorrovexCellValue>)[rows.Length];

            // One base id is read for the whole batch and row i gets base + i; for example base 40
            // with three rows gives 40, 41, 42.
            Result<ulong> idResult = _engine.TryPeekNextEventId(tableId);
            if (!idResult.IsSuccess(out ulong baseEventId, out IError? idErr))
            {
                return Result.Error(idErr!);
            }

            // Every row is validated before anything is logged; the first invalid row returns its
            // error with no WAL record.
            for (int i = 0; i < rows.Length; i++)
            {
                Result validate = _engine.TryValidateEventCells(tableId, rows[i].Cells);
                if (validate.IsError(out IError? validateErr))
                {
                    return Result.Error(validateErr!);
                }

                staged[i] = (baseEventId + (ulong)i, rows[i].TimestampUnixNanos, rows[i].Cells);
            }

            // The staged rows, ids included, are encoded into one WAL record.
            Result<byte[]> walPayload = EventWalCodec.TryEncodeAppendBatch(tableId, schema, staged);
            if (!walPayload.IsSuccess(out byte[]? payload, out IError? payloadErr))
            {
                return Result.Error(payloadErr!);
            }

            Result walResult = _wal.Append(TimeWalOp.AppendEventBatch, payload!);
            if (walResult.IsError(out IError? walErr))
            {
                return Result.Error(walErr!);
            }

            // Events are applied only after that record was written.
            return ApplyStagedEvents(tableId, staged);
        }
        finally
        {
            if (acquired)
            {
                _gate.Exit();
            }
        }
    }

    public Result<IReadOnlyList<WideEventRecord>> TryQueryEvents(
        EventTableId tableId,
        long fromInclusive,
        long toExclusive,
        int limit)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            return _store.QueryEvents(tableId, fromInclusive, toExclusive, limit);
        }
    }

    public Result<IReadOnlyList<WideEventRecord>> TryLookupInverted(
        EventTableId tableId,
        ushort fieldOrdinal,
        string exactValue,
        int limit)
    {
        // A null value throws; other arguments go to the store unchecked.
        ArgumentNullException.ThrowIfNull(exactValue);
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            return _store.LookupInverted(tableId, fieldOrdinal, exactValue, limit);
        }
    }

    public Result<IReadOnlyList<WideEventRecord>> TryLookupInvertedInTimeRange(
        EventTableId tableId,
        ushort fieldOrdinal,
        string exactValue,
        long fromInclusive,
        long toExclusive,
        int limit)
    {
        ArgumentNullException.ThrowIfNull(exactValue);
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            return _store.LookupInvertedInTimeRange(
                tableId,
                fieldOrdinal,
                exactValue,
                fromInclusive,
                toExclusive,
                limit);
        }
    }

    public Result<IReadOnlyList<EventSearchHit>> TrySearchFullText(
        EventTableId tableId,
        ushort fieldOrdinal,
        string query,
        int limit)
    {
        // A null query throws; the store interprets the query text.
        ArgumentNullException.ThrowIfNull(query);
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            return _store.SearchFullText(tableId, fieldOrdinal, query, limit);
        }
    }

    public Result<TimeBackupManifest> TryBackup(string backupRootPath)
    {
        // A null, empty or whitespace root throws rather than returning an error.
        ArgumentException.ThrowIfNullOrWhiteSpace(backupRootPath);
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            // The checkpoint runs under the same lock as the copies, so no write lands between it
            // and the file reads.
            Result checkpoint = CheckpointUnlocked();
            if (checkpoint.IsError(out IError? checkpointErr))
            {
                return Result.Error<TimeBackupManifest>(checkpointErr!);
            }

            try
            {
                string manifestPath = TimeBackupPaths.Combine(backupRootPath, TimeBackupPaths.ManifestFileName);
                string primaryDest = TimeBackupPaths.Combine(backupRootPath, TimeBackupPaths.PrimaryFileName);
                string walDest = TimeBackupPaths.Combine(backupRootPath, TimeBackupPaths.WalFileName);
                // An existing manifest or primary copy blocks the backup rather than being
                // overwritten; a leftover WAL copy alone does not.
                if (_files.FileExists(manifestPath) || _files.FileExists(primaryDest))
                {
                    return Result.Error<TimeBackupManifest>(
                        TimeErrors.Backup("Backup root already contains a Time bundle."));
                }

                byte[] primaryBytes = _files.ReadAllBytes(_primaryPath);
                // A missing WAL is backed up as an empty file, and its CRC is computed over zero
                // bytes.
                byte[] walBytes = _files.FileExists(_walPath) ? _files.ReadAllBytes(_walPath) : [];
                _files.WriteAllBytesAtomic(primaryDest, primaryBytes);
                _files.WriteAllBytesAtomic(walDest, walBytes);
                // Segments are copied after both files so the manifest below is written only once
                // all copies succeeded.
                _store.CopySegmentsToBackup(backupRootPath);

                // CRC-32 values are computed over the exact byte arrays just written; the time is
                // in Unix seconds.
                TimeBackupManifest manifest = new(
                    TimeBackupManifestCodec.Version,
                    TimeBackupPaths.PrimaryFileName,
                    TimeBackupPaths.WalFileName,
                    LorrovexIeeeCrc32.Compute(primaryBytes),
                    LorrovexIeeeCrc32.Compute(walBytes),
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds());

                // The manifest goes last, so a backup that throws partway leaves no manifest.
                _files.WriteAllBytesAtomic(manifestPath, TimeBackupManifestCodec.Encode(manifest));
                return Result.Success(manifest);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Result.Error<TimeBackupManifest>(TimeErrors.Backup(ex.Message));
            }
        }
    }

    /// <summary>
    /// Checkpoints the columnar store.
    /// </summary>
    public Result TryCheckpoint()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            return CheckpointUnlocked();
        }
    }

    /// <summary>
    /// Applies events in order and stops at the first failure, leaving earlier events applied in
    /// both engine and store.
    /// </summary>
    private Result ApplyStagedEvents(
        EventTableId tableId,
        (ulong EventId, long Timestamp, ImmutableArray<LorrovexCellValue> Cells)[] staged)
    {
        foreach ((ulong eventId, long timestamp, ImmutableArray<LorrovexCellValue> cells) in staged)
        {
            Result applyResult = _engine.ApplyAppendEvent(tableId, eventId, timestamp, cells);
            if (applyResult.IsError(out IError? applyErr))
            {
                return Result.Error(applyErr!);
            }

            Result tierResult = _store.IngestEvent(tableId, eventId, timestamp);
            if (tierResult.IsError(out IError? tierErr))
            {
                return Result.Error(tierErr!);
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// Callers must already hold _gate; I/O and access exceptions from the checkpoint become Io
    /// errors.
    /// </summary>
    private Result CheckpointUnlocked()
    {
        try
        {
            return _store.Checkpoint();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(TimeErrors.Io(ex.Message));
        }
    }

    /// <summary>
    /// Resident counters for diagnostics.
    /// </summary>
    internal int ResidentSealedSampleCount => _store.ResidentSealedSampleCount;

    /// <summary>
    /// Passes the store's count through unchanged, like the other resident counters.
    /// </summary>
    internal int ResidentSealedEventCount => _store.ResidentSealedEventCount;

    internal long ResidentPayloadBytes => _store.ResidentPayloadBytes;

    /// <summary>
    /// Pins a segment file; disposing the handle releases the pin.
    /// </summary>
    internal IDisposable PinSegmentFile(string fileName) => _store.PinSegmentFile(fileName);

    public void Dispose()
    {
        // A second Dispose does nothing. The lock waits for an operation in progress to leave the
        // store. The flag is set before the store is disposed, so later calls throw
        // ObjectDisposedException.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _store.Dispose();
        }

        GC.SuppressFinalize(this);
    }
}
