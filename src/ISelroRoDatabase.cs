/*
 * Defines the time-series database contract: series registration, sample appends, range queries
 * and deletes, retention, cardinality, diagnostics, catalog listing, backup and checkpoint. Every
 * operation reports failure through a Result value, and implementations must be disposable.
 */
using System;
using System.Collections.Generic;
using Robotico.Result;
using SelroRo;

namespace SelroRo;

public interface ISelroRoDatabase : IDisposable
{
    Result<SeriesId> TryRegisterSeries(SeriesKey key);

    Result TryAppend(SeriesId seriesId, long timestampUnixNanos, double value);

    Result TryAppendBatch(SeriesId seriesId, ReadOnlySpan<SamplePoint> samples);

    Result<IReadOnlyList<SamplePoint>> TryQueryRange(SeriesId seriesId, long fromInclusive, long toExclusive, int limit);

    Result<SamplePoint?> TryLast(SeriesId seriesId);

    Result<int> TryDeleteRange(SeriesId seriesId, long fromInclusive, long toExclusive);

    Result<long> TryApplyRetention(long retainAfterExclusive);

    Result<CardinalitySnapshot> TryGetCardinality(int topN = 10);

    Result<TimeDoctorReport> TryDoctor();

    Result<IReadOnlyList<SeriesCatalogEntry>> TryListSeries(int limit = 1000);

    /// <summary>
    /// Returns the manifest describing what the backup wrote under the given root.
    /// </summary>
    Result<TimeBackupManifest> TryBackup(string backupRootPath);

    Result TryCheckpoint();
}
