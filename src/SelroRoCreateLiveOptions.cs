using SelroRo.Storage;

namespace SelroRo;

/// <summary>
/// Options for creating a live embedded Time database at a caller-supplied path.
/// </summary>
public sealed class SelroRoCreateLiveOptions
{
    public SelroRoCreateLiveOptions(string databaseFilePath)
    {
        // Rejects null, empty and whitespace-only paths up front, because the WAL path is derived
        // from this one by default.
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseFilePath);
        DatabaseFilePath = databaseFilePath;
    }

    /// <summary>
    /// Primary <c>.mtim</c> file.
    /// </summary>
    public string DatabaseFilePath { get; }

    /// <summary>
    /// Write-ahead log path. Defaults to <c>{primary}.wal</c> when omitted.
    /// </summary>
    public string? WalFilePath { get; init; }

    /// <summary>
    /// Maximum registered series (0 = unbounded).
    /// </summary>
    public int MaxActiveSeries { get; init; }

    /// <summary>
    /// Reserved for active-partition budgeting.
    /// </summary>
    public int? ActivePartitionBudgetBytes { get; init; }

    /// <summary>
    /// Optional horizontal partition window in nanoseconds; <c>null</c> disables partitioning.
    /// </summary>
    public long? ActivePartitionWindowNanos { get; init; }

    /// <summary>
    /// Reserved series-key cache budget.
    /// </summary>
    public int? SeriesKeyCacheBudgetBytes { get; init; }

    /// <summary>
    /// Optional hot-window hint in nanoseconds.
    /// </summary>
    public long? LocalHotWindowNanos { get; init; }

    /// <summary>
    /// Optional local-first object tier configuration. Omit for local-only operation.
    /// </summary>
    public TimeObjectTierOptions? ObjectTier { get; init; }

    /// <summary>
    /// When these three internal hooks are left null, the options carry no replacement for segment
    /// storage, the tier clock or durable flush.
    /// </summary>
    internal ITimeSegmentStore? SegmentStore { get; init; }

    internal Func<long>? TierClock { get; init; }

    internal Func<string, Robotico.Result.Result>? DurableFlush { get; init; }

    /// <summary>
    /// A null, empty or whitespace WalFilePath falls back to the primary path plus ".wal", so
    /// "db.mtim" yields "db.mtim.wal".
    /// </summary>
    public string ResolveWalPath() =>
        string.IsNullOrWhiteSpace(WalFilePath) ? DatabaseFilePath + TimePaths.DefaultWalSuffix : WalFilePath;
}
